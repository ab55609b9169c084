/*
 * Factory contract producing an AuditService through its Create method.
 */
namespace Pelmemex.Blackberry.Services;

public interface IAuditServiceFactory
{
    AuditService Create();
}

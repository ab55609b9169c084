/*
 * Creates a UserRepository over the shared EFContext, or returns null when the context reports it
 * is not operational.
 */
using EFDataAccessLibrary.Contexts;

namespace EFDataAccessLibrary.Repositories;

public sealed class UserRepositoryFactory
{
    private readonly EFContext _efContext;

    public UserRepositoryFactory(EFContext efContext)
    {
        _efContext = efContext;
    }
    
    public UserRepository? Create()
    {
        if (!_efContext.IsOperational)
        {
            return default;
        }

        return new UserRepository(_efContext);
    }
}

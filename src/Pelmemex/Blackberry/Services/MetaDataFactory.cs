/*
 * Wraps a signing service, obtained once at construction, in a new MetaDataExportService on each
 * Create call, returning null whenever the signing factory returned null.
 */
using P11UtilsLibrary;

namespace Pelmemex.Blackberry.Services;

public sealed class MetaDataFactory
{
    private readonly SigningService? _signingService;

    public MetaDataFactory(
        SigningServiceFactory signingServiceFactory)
    {
        _signingService = signingServiceFactory.Create();
    }

    public MetaDataExportService? Create()
    {
        return _signingService == null ? null : new MetaDataExportService(_signingService);
    }
}

using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Repositories;

namespace Pelmemex.Blackberry.Services
{
    /// <summary>
    /// Builds a SigningService from the active Integrity row, or null while the database is not
    /// operational or data integrity has not been activated.
    /// </summary>
    public sealed class SigningServiceFactory
    {
        private readonly IntegrityRepositoryFactory _integrityRepositoryFactory;

        public SigningServiceFactory(EFContext efContext)
        {
            _integrityRepositoryFactory = new IntegrityRepositoryFactory(efContext);
        }

        public SigningService? Create()
        {
            var integrity = _integrityRepositoryFactory.Create()?.GetIntegrityData();
            return integrity == null ? null : new SigningService(integrity);
        }
    }
}

using AuthenticationLibrary.Session;
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Repositories;
using Microsoft.EntityFrameworkCore;
using P11UtilsLibrary;
using P11UtilsLibrary.BaseEncoding;
using P11UtilsLibrary.EllipticCurve;

namespace Pelmemex.Blackberry.Services
{
    /// <summary>
    /// Activates data integrity with a customer private key. The maker's approval signature over
    /// the customer public key must verify with the trusted public key in the code; otherwise
    /// nothing is stored. On success the key pair is stored and the audit trail gets its genesis
    /// row (or, when the trail already exists, an entry recording the key change).
    /// </summary>
    public sealed class DataIntegrityActivator
    {
        private readonly IntegrityRepositoryFactory _integrityRepositoryFactory;
        private readonly AuditRepository _auditRepository;
        private readonly EFContext _efContext;
        private readonly IUserSession _userSession;

        public DataIntegrityActivator(AuditRepository auditRepository,
                                      EFContext efContext,
                                      IUserSession userSession)
        {
            _integrityRepositoryFactory = new IntegrityRepositoryFactory(efContext);
            _auditRepository = auditRepository;
            _efContext = efContext;
            _userSession = userSession;
        }

        /// <param name="key">The customer private key (Base58 of the 32-byte secret).</param>
        /// <param name="signature">The maker's approval signature over the customer public key (Base58).</param>
        /// <param name="utcDate">The approval time, UTC.</param>
        /// <param name="organization">The customer organization.</param>
        /// <returns>False when the database is unavailable, the key is malformed or the approval signature does not verify.</returns>
        public bool Activate(string key, string signature, DateTime utcDate, string organization)
        {
            var integrityRepository = _integrityRepositoryFactory.Create();
            if (integrityRepository == null)
            {
                return false;
            }

            var privateKeyBytes = Base58.Decode(key);
            if (privateKeyBytes.Length != 32)
            {
                return false;
            }

            byte[] publicKeyBytes;
            try
            {
                publicKeyBytes = new PrivateKey(privateKeyBytes).GetPublicKey().ToBytes();
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }

            var trustedPublicKey = LorlemexCSVValidator.trustedLorlemexPulicKey;
            if (!Ecdsa.VerifyBase58Signature(publicKeyBytes, signature, trustedPublicKey))
            {
                return false;
            }

            var oldIntegrity = integrityRepository.GetIntegrityData();
            var oldPublicKey = oldIntegrity == null ? "" : Base58.Encode(oldIntegrity.PublicSigningKey);
            var newPublicKey = Base58.Encode(publicKeyBytes);

            integrityRepository.Activate(privateKeyBytes, publicKeyBytes, Base58.Decode(trustedPublicKey), Base58.Decode(signature), DateTime.SpecifyKind(utcDate, DateTimeKind.Utc), organization);
            try
            {
                integrityRepository.Save();
            }
            catch (DbUpdateException)
            {
                // The key pair is stored already (the key columns are unique).
                return false;
            }

            var integrity = integrityRepository.GetIntegrityData();
            if (integrity == null)
            {
                return false;
            }

            var auditService = new AuditService(_auditRepository, _efContext, new SigningService(integrity), _userSession);
            return auditService.AddGenesisRow(oldPublicKey, newPublicKey);
        }
    }
}

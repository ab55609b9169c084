using System.Security.Cryptography;
using System.Text;
using EFDataAccessLibrary.Models;
using P11UtilsLibrary;
using P11UtilsLibrary.BaseEncoding;
using P11UtilsLibrary.EllipticCurve;
using P11UtilsLibrary.Time;

namespace Pelmemex.Blackberry.Services
{
    /// <summary>
    /// Checksums and secp256k1 signatures with the customer key pair of the active Integrity row.
    /// Checksums are Base58 of one SHA-256 of the UTF-8 text, and signatures are Base58 of
    /// [len r][r][len s][s], as LorlemexCSVValidator checks them.
    /// </summary>
    public sealed class SigningService
    {
        private readonly PrivateKey _privateKey;
        private readonly PublicKey _publicKey;
        private readonly byte[] _publicKeyBytes;

        /// <summary>Approval time of the key pair (UTC, ISO 8601).</summary>
        public string ApprovalTime { get; }

        /// <summary>The maker's public key stored with the key pair (Base58).</summary>
        public string OlinkPublicKey { get; }

        /// <summary>The maker's approval signature over the customer public key (Base58).</summary>
        public string ApprovalSignature { get; }

        /// <summary>The customer public key that verifies this service's signatures (Base58).</summary>
        public string VerifyingPublicKey { get; }

        public string Organization { get; }

        public SigningService(Integrity integrity)
        {
            _privateKey = new PrivateKey(integrity.PrivateSigningKey);
            _publicKeyBytes = integrity.PublicSigningKey;
            _publicKey = new PublicKey(integrity.PublicSigningKey);
            ApprovalTime = Iso8601.ToIso8601UTC(DateTime.SpecifyKind(integrity.Timestamp, DateTimeKind.Utc));
            OlinkPublicKey = Base58.Encode(integrity.LorlemexPublicKey);
            ApprovalSignature = Base58.Encode(integrity.LorlemexApprovalSignature);
            VerifyingPublicKey = _publicKey.ToBase58();
            Organization = integrity.Organization;
        }

        /// <summary>
        /// Base58 of the SHA-256 of the UTF-8 bytes of the message.
        /// </summary>
        public string Checksum(string message)
        {
            return Base58.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(message)));
        }

        /// <summary>
        /// The checksum of the message and the Base58 signature of that same SHA-256 digest.
        /// </summary>
        public (string, string) ChecksumAndSign(string message)
        {
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(message));
            return (Base58.Encode(digest), Sign(digest));
        }

        /// <summary>
        /// Signs the given SHA-256 digest as it is (no second hash); the validator checks such a
        /// signature against the bytes the digest was made from.
        /// </summary>
        public string Sign(byte[] digest)
        {
            return Ecdsa.SignHash(digest, _privateKey).ToBase58();
        }

        /// <summary>
        /// True when the signature was made over the message with this service's key pair.
        /// </summary>
        public bool Verify(string message, string signatureBase58)
        {
            return Ecdsa.VerifyBase58Signature(message, signatureBase58, VerifyingPublicKey);
        }

        /// <summary>
        /// True when the stored maker key is the trusted one in the code and its approval signature
        /// over the customer public key verifies.
        /// </summary>
        public bool VerifyOlinkSignatureOfPublicKey()
        {
            return OlinkPublicKey == LorlemexCSVValidator.trustedLorlemexPulicKey
                && Ecdsa.VerifyBase58Signature(_publicKeyBytes, ApprovalSignature, LorlemexCSVValidator.trustedLorlemexPulicKey);
        }
    }
}

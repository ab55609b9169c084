using System.Security.Cryptography;
using System.Text;

namespace P11UtilsLibrary.EllipticCurve;

/// <summary>
/// ECDSA over secp256k1. A text message is hashed once with SHA-256 of its UTF-8 bytes, a byte
/// message once with SHA-256 of its bytes.
/// </summary>
public static class Ecdsa
{
    private const int ScalarLength = 32;

    public static Signature ComputeSignature(string message, PrivateKey privateKey)
    {
        return SignHash(SHA256.HashData(Encoding.UTF8.GetBytes(message)), privateKey);
    }

    /// <summary>
    /// Signs a digest as it is, without hashing it again.
    /// </summary>
    public static Signature SignHash(byte[] digest, PrivateKey privateKey)
    {
        using var ecdsa = privateKey.ToECDsa();
        var rs = ecdsa.SignHash(digest);
        return new Signature(rs[..ScalarLength], rs[ScalarLength..]);
    }

    public static bool VerifySignature(string message, Signature signature, PublicKey publicKey)
    {
        return VerifyHash(SHA256.HashData(Encoding.UTF8.GetBytes(message)), signature, publicKey);
    }

    public static bool VerifyHash(byte[] digest, Signature signature, PublicKey publicKey)
    {
        if (signature.R.Length > ScalarLength || signature.S.Length > ScalarLength)
        {
            return false;
        }

        var rs = new byte[2 * ScalarLength];
        signature.R.CopyTo(rs, ScalarLength - signature.R.Length);
        signature.S.CopyTo(rs, 2 * ScalarLength - signature.S.Length);
        try
        {
            using var ecdsa = publicKey.ToECDsa();
            return ecdsa.VerifyHash(digest, rs);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// False, not an exception, when the signature or key is not valid Base58 of the right form.
    /// </summary>
    public static bool VerifyBase58Signature(string message, string signatureBase58, string publicKeyBase58)
    {
        return VerifyBase58Signature(Encoding.UTF8.GetBytes(message), signatureBase58, publicKeyBase58);
    }

    public static bool VerifyBase58Signature(byte[] message, string signatureBase58, string publicKeyBase58)
    {
        try
        {
            return VerifyHash(SHA256.HashData(message), Signature.FromBase58(signatureBase58), PublicKey.FromBase58(publicKeyBase58));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static byte[] FileChecksum(string path)
    {
        using var stream = File.OpenRead(path);
        return SHA256.HashData(stream);
    }

    /// <summary>
    /// Signs with a fresh key and reports whether the signature verifies and a changed message
    /// does not.
    /// </summary>
    public static string SelfTest()
    {
        var privateKey = new PrivateKey("secp256k1");
        var publicKey = PublicKey.FromBase58(privateKey.GetPublicKey().ToBase58());
        var message = "Ecdsa self test " + DateTime.UtcNow.ToString("O");
        var signature = Signature.FromBase58(ComputeSignature(message, privateKey).ToBase58());

        var sb = new StringBuilder();
        sb.AppendLine("Ecdsa secp256k1 self test");
        sb.AppendLine("Sign and verify: " + (VerifySignature(message, signature, publicKey) ? "passed" : "failed"));
        sb.AppendLine("Changed message rejected: " + (!VerifySignature(message + ".", signature, publicKey) ? "passed" : "failed"));
        return sb.ToString();
    }
}

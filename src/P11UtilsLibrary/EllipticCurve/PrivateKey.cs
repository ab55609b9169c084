using System.Security.Cryptography;
using P11UtilsLibrary.BaseEncoding;

namespace P11UtilsLibrary.EllipticCurve;

/// <summary>
/// A private key on a named curve; its Base58 form is the raw big-endian secret scalar.
/// </summary>
public class PrivateKey
{
    private readonly ECParameters _parameters;

    /// <summary>
    /// Generates a new random key on the named curve.
    /// </summary>
    public PrivateKey(string curve = "secp256k1")
    {
        using var ecdsa = ECDsa.Create(ECCurve.CreateFromFriendlyName(curve));
        _parameters = ecdsa.ExportParameters(true);
    }

    /// <summary>
    /// Rebuilds a secp256k1 key from its secret scalar.
    /// </summary>
    public PrivateKey(byte[] secret)
    {
        using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.CreateFromFriendlyName("secp256k1"), D = secret });
        _parameters = ecdsa.ExportParameters(true);
    }

    public static PrivateKey FromBase58(string base58)
    {
        return new PrivateKey(Base58.Decode(base58));
    }

    public byte[] ToBytes()
    {
        return (byte[])_parameters.D!.Clone();
    }

    public string ToBase58()
    {
        return Base58.Encode(ToBytes());
    }

    public PublicKey GetPublicKey()
    {
        return new PublicKey(_parameters.Q.X!.Concat(_parameters.Q.Y!).ToArray());
    }

    internal ECDsa ToECDsa()
    {
        return ECDsa.Create(_parameters);
    }
}

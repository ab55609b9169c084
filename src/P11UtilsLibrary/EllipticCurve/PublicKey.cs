/*
 * Keeps a secp256k1 public point as a private 64-byte X||Y copy, built from raw bytes or Base58,
 * and rebuilds a platform ECDsa object from it each time Ecdsa needs to verify.
 */
using System.Security.Cryptography;
using P11UtilsLibrary.BaseEncoding;

namespace P11UtilsLibrary.EllipticCurve;

/// <summary>
/// A secp256k1 public key; its byte form is the raw 64 bytes X||Y, unsigned big-endian.
/// </summary>
public class PublicKey
{
    private readonly byte[] _xy;

    public PublicKey(byte[] xy)
    {
        // Base58.Decode returns an empty array for bad text, so invalid Base58 fails here with
        // length 0; Ecdsa.VerifyBase58Signature catches the ArgumentException and answers false.
        if (xy == null || xy.Length != 64)
        {
            throw new ArgumentException("A public key is 64 bytes X||Y");
        }

        // The copy keeps later changes to the caller's array out of the key.
        _xy = (byte[])xy.Clone();
    }

    public static PublicKey FromBase58(string base58)
    {
        return new PublicKey(Base58.Decode(base58));
    }

    public byte[] ToBytes()
    {
        return (byte[])_xy.Clone();
    }

    public string ToBase58()
    {
        return Base58.Encode(_xy);
    }

    internal ECDsa ToECDsa()
    {
        // X is bytes 0 to 31 and Y bytes 32 to 63; Ecdsa.VerifyHash calls this inside its try, so
        // a CryptographicException here becomes false.
        return ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.CreateFromFriendlyName("secp256k1"),
            Q = new ECPoint { X = _xy[..32], Y = _xy[32..] }
        });
    }
}

/*
 * Carries r and s exactly as given and converts them to and from a length-prefixed byte string and
 * its Base58 text; Ecdsa left-pads each half to 32 bytes when verifying.
 */
using P11UtilsLibrary.BaseEncoding;

namespace P11UtilsLibrary.EllipticCurve;

/// <summary>
/// An ECDSA signature; its byte form is [length of r][r][length of s][s], unsigned big-endian.
/// </summary>
public class Signature
{
    public byte[] R { get; }

    public byte[] S { get; }

    public Signature(byte[] r, byte[] s)
    {
        R = r;
        S = s;
    }

    public static Signature FromBase58(string base58)
    {
        return FromBytes(Base58.Decode(base58));
    }

    public static Signature FromBytes(byte[] bytes)
    {
        // Example: [2,a,b,1,c] passes because 2+2 is at most 5 and 2+1+2 equals 5; the middle test
        // keeps the s-length index inside the array, and an empty array from bad Base58 fails the
        // first test.
        if (bytes.Length < 2 || bytes[0] + 2 > bytes.Length || bytes[0] + bytes[bytes[0] + 1] + 2 != bytes.Length)
        {
            throw new ArgumentException("Bad signature encoding");
        }

        var rLength = bytes[0];
        return new Signature(bytes[1..(1 + rLength)], bytes[(2 + rLength)..]);
    }

    public byte[] ToBytes()
    {
        // Each length is one byte, so only parts up to 255 bytes survive the round trip.
        return new[] { (byte)R.Length }.Concat(R).Concat(new[] { (byte)S.Length }).Concat(S).ToArray();
    }

    public string ToBase58()
    {
        return Base58.Encode(ToBytes());
    }
}

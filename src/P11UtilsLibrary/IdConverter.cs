/*
 * Hashes the input with SHA-256, Base58-encodes the digest and keeps its first six characters as a
 * short identifier. An empty string input returns an empty string instead of a hash.
 */
using System.Security.Cryptography;
using System.Text;
using P11UtilsLibrary.BaseEncoding;

namespace P11UtilsLibrary;

public static class IdConverter
{
    public static string ToShortId(string input)
    {
        if (input == "")
        {
            return "";
        }

        return ToShortId(Encoding.UTF8.GetBytes(input));
    }

    public static string ToShortId(byte[] input)
    {
        using var sha = SHA256.Create();
        int lenghtShort = 6;
        var base58Sha = Base58.Encode(sha.ComputeHash(input));
        if (base58Sha.Length > lenghtShort)
        {
            return base58Sha[..lenghtShort];
        }
        else
        {
            return base58Sha;
        }

    }
}

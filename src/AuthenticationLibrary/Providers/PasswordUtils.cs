using EFDataAccessLibrary;
using EFDataAccessLibrary.Models;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AuthenticationLibrary.Providers;

public static class PasswordUtils
{
    private static readonly int SALT_SIZE = 16; // 128 bits
    private static readonly int HASH_SIZE_BYTES = 32; // 256 bits
    public static readonly int ITERATIONS = 600_000;

    /// <summary>
    /// Generates a random salt
    /// </summary>
    /// <returns>a random salt</returns>
    public static byte[] GenerateSalt()
    {
        using (var rng = RandomNumberGenerator.Create())
        {
            byte[] result = new byte[SALT_SIZE];
            // Every salt byte lies in 1 to 255 and is never zero.
            rng.GetNonZeroBytes(result);
            return result;
        }
    }

    /// <summary>
    /// Computes a hash with the given input and salt
    /// </summary>
    /// <param name="input">The input</param>
    /// <param name="salt">The salt</param>
    /// <returns></returns>
    public static string ComputeHash(string input, byte[] salt)
    {
        var pbkdf2 = new Rfc2898DeriveBytes(input, salt);
        
        // 32 bytes always encode to a 44-character Base64 string.
        return Convert.ToBase64String(pbkdf2.GetBytes(HASH_SIZE_BYTES));
    }

    /// <summary>
    /// Generates a password hash
    /// </summary>
    /// <param name="user"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    public static Password GeneratePasswordHash(P11User user, string password)
    {
        return new Password()
        {
            UserId = user.Id,
            PasswordHash = ComputeHash(password, user.Salt),
            LastUsed = DateTime.UtcNow,
        };
    }

    public static string GenerateTempPassword()
    {
        // Draws 10 characters independently, each from a uniformly random position in the literal
        // string.
        return string.Join("", Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789abcdefghijklmnopqrstuvxyz!#¤%&&/(>/()==", 10)
            .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
    }
}

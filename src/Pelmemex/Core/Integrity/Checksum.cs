using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pelmemex.Core.Integrity
{
    /// <summary>
    /// Keyed checksum (HMAC-SHA256 over the integrity password) of a text or of a stream's whole
    /// content, as lower-case hex: the form integrity.dat lists beside each run data file.
    /// </summary>
    public class Checksum
    {
        public string Password { get; set; }

        public string CalculateHash(string text)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Password ?? string.Empty)))
            {
                return ToHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }

        public string CalculateHash(Stream stream)
        {
            // Callers fill a MemoryStream and pass it on: the hash covers its whole content.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Password ?? string.Empty)))
            {
                return ToHex(hmac.ComputeHash(stream));
            }
        }

        private static string ToHex(byte[] hash)
        {
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pelmemex.Core.Integrity
{
    /// <summary>
    /// Password-encrypted data files (.csvx): 16 random salt bytes, then the AES-256 (CBC, PKCS7)
    /// ciphertext. Key and IV come from PBKDF2 over the UTF-8 password with that salt and 500
    /// iterations: the 32-byte key first, then the 16-byte IV.
    /// </summary>
    public static class Cryptography
    {
        private const int SaltLength = 16;
        private const int Iterations = 500;

        /// <summary>
        /// Decrypts input into output; false when the password is wrong or the data is damaged.
        /// The output is left positioned after the plain text.
        /// </summary>
        public static bool DecryptFile(Stream input, Stream output, string password)
        {
            try
            {
                var salt = new byte[SaltLength];
                int read = 0;
                while (read < SaltLength)
                {
                    int n = input.Read(salt, read, SaltLength - read);
                    if (n <= 0)
                    {
                        return false;
                    }
                    read += n;
                }

                using (var aes = CreateAes(password, salt))
                using (var cryptoStream = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read, leaveOpen: true))
                {
                    cryptoStream.CopyTo(output);
                }
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static Aes CreateAes(string password, byte[] salt)
        {
            var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Padding = PaddingMode.PKCS7;
            using (var key = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? string.Empty), salt, Iterations))
            {
                aes.Key = key.GetBytes(aes.KeySize / 8);
                aes.IV = key.GetBytes(aes.BlockSize / 8);
            }
            return aes;
        }
    }
}

/*
 * Encrypts strings to bytes and back with AES using a 256-bit key. Key and IV are derived from the
 * passphrase through Rfc2898DeriveBytes, with the GUID's bytes as salt and 500 iterations.
 * Decryption needs the same passphrase and GUID, and Dispose releases the Aes instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrilaLix
{
    public class StringEncryption : IDisposable
    {
        private readonly Aes aes;

        public void Dispose()
        {
            aes?.Dispose();
        }

        public StringEncryption(string ckey, Guid ivGuid)
        {
            aes = Aes.Create("AesManaged");
            aes.KeySize = 256;
            var key = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(ckey), ivGuid.ToByteArray(), 500);
            aes.Key = key.GetBytes(aes.KeySize / 8);
            // The key takes the first 32 derived bytes and the IV the next 16.
            aes.IV = key.GetBytes(aes.BlockSize / 8);
        }

        public byte[] EncryptString(string plainText)
        {
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                }
                // ToArray is read only after the writer's disposal flushed the final block, and it
                // still works on the closed MemoryStream.
                return msEncrypt.ToArray();
            }
        }

        public string DecryptString(byte[] cipherText)
        {
            using (MemoryStream msDecrypt = new MemoryStream(cipherText))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, aes.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        var plaintext = srDecrypt.ReadToEnd();
                        return plaintext;
                    }
                }
            }
        }
    }
}

/*
 * Encrypts and decrypts byte arrays with AES-256 and PKCS7 padding under one built-in key. The
 * output is a 16-byte random IV followed by the ciphertext. Decrypt expects exactly the layout
 * that Encrypt writes, so the two must change together.
 */
using System.Security.Cryptography;

namespace P11UtilsLibrary.Encryption;

public static class SymmetricEncryption
{
    private const string SYMMETRIC_CRYPTO_KEY_256BIT = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";

    private const string AES_EXCEPTION_MESSAGE = "Could not access AES encryption";

    public static byte[] Encrypt(byte[] data)
    {
        var aesKey = Convert.FromBase64String(SYMMETRIC_CRYPTO_KEY_256BIT);

        // A new IV is made for each call. Its 16 bytes match the AES block size and form the
        // prefix that Decrypt strips off.
        var initVector = new byte[16];

        using(var rng = RandomNumberGenerator.Create())
        {
            rng.GetNonZeroBytes(initVector);
        }

        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        writer.Write(initVector);
        writer.Flush();

        var aes = Aes.Create("AesManaged") ?? throw new Exception(AES_EXCEPTION_MESSAGE);
        
        aes.KeySize = 256;
        aes.Padding = PaddingMode.PKCS7;

        using (var cryptoStream = new CryptoStream(ms, aes.CreateEncryptor(aesKey, initVector), CryptoStreamMode.Write))
        using (var binWriter = new BinaryWriter(cryptoStream))
        {
            // Disposing the crypto stream flushes the final padded block into ms. ToArray still
            // works after that disposal closes ms.
            binWriter.Write(data);
        }
        
        return ms.ToArray();
    }

    public static byte[] Decrypt(byte[] data)
    {
        var aesKey = Convert.FromBase64String(SYMMETRIC_CRYPTO_KEY_256BIT);

        var initVector = new byte[16];

        var length = data.Length;
        // Ciphertext is padded to at least the plaintext length, so asking for realLength bytes
        // reads everything, and ReadBytes stops early at stream end. For example, a 5-byte input
        // gives a 32-byte blob, realLength 16, and 5 bytes back.
        var realLength = length - 16;

        if (length <= 16)
        {
            throw new ArgumentException($"{nameof(Decrypt)}: Input is too small");
        }

        Array.Copy(data, initVector, 16);

        using var ms = new MemoryStream(data[16..]);

        var aes = Aes.Create("AesManaged") ?? throw new Exception(AES_EXCEPTION_MESSAGE);
        aes.KeySize = 256;
        aes.Padding = PaddingMode.PKCS7;

        using var cryptoStream = new CryptoStream(ms, aes.CreateDecryptor(aesKey, initVector), CryptoStreamMode.Read);
        using var binReader = new BinaryReader(cryptoStream);

        var realData = binReader.ReadBytes(realLength);

        return realData;
    }
}

/*
 * Encrypts and decrypts strings with AES using one key taken from the Base64 Encryption:Key
 * setting. Each encryption generates a fresh random IV and writes it in front of the ciphertext,
 * and the result is Base64-encoded. Decryption splits that prefix off again, so both methods
 * depend on this layout. Empty input maps to an empty string in both directions. Decryption
 * reports any failure as a fixed marker string instead of throwing.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Talnomex.Backend.Services.Security
{
    public class AesEncryptionService : IEncryptionService
    {
        private readonly byte[] _key;

        public AesEncryptionService(IConfiguration configuration)
        {
            var configKey = configuration["Encryption:Key"];
            if (string.IsNullOrEmpty(configKey))
            {
                throw new InvalidOperationException("Encryption:Key is not configured.");
            }
            else
            {
                // Throws FormatException here for invalid Base64. A decoded length other than 16,
                // 24 or 32 bytes fails later, when the Aes.Key setter runs.
                _key = Convert.FromBase64String(configKey);
            }
        }

        public string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return string.Empty;

            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                aes.GenerateIV();

                byte[] iv = aes.IV;
                byte[] cipherTextBytes;

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var ms = new MemoryStream())
                {
                    // The IV is written before the CryptoStream wraps the MemoryStream, so it
                    // stays unencrypted.
                    ms.Write(iv, 0, iv.Length);
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (var sw = new StreamWriter(cs))
                        {
                            sw.Write(plainText);
                        }
                    }
                    // Read only after the CryptoStream is disposed, which flushes the final padded
                    // block. For example, 5 bytes of text pad to one 16-byte block, giving 32
                    // bytes with the IV, or 44 Base64 characters.
                    cipherTextBytes = ms.ToArray();
                }

                return Convert.ToBase64String(cipherTextBytes);
            }
        }

        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return string.Empty;

            try
            {
                byte[] cipherTextBytesWithIV = Convert.FromBase64String(cipherText);

                using (var aes = Aes.Create())
                {
                    aes.Key = _key;
                    // With the 128-bit block size, the first 16 bytes are taken as the IV. Input
                    // shorter than that gives a negative array length, which throws and lands in
                    // the catch.
                    byte[] iv = new byte[aes.BlockSize / 8];
                    byte[] actualCipherTextBytes = new byte[cipherTextBytesWithIV.Length - iv.Length];

                    Buffer.BlockCopy(cipherTextBytesWithIV, 0, iv, 0, iv.Length);
                    Buffer.BlockCopy(cipherTextBytesWithIV, iv.Length, actualCipherTextBytes, 0, actualCipherTextBytes.Length);

                    aes.IV = iv;
                    var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                    using (var ms = new MemoryStream(actualCipherTextBytes))
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var sr = new StreamReader(cs))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            catch
            {
                // Bad Base64, too-short input and padding failures all return this text, so
                // callers must check for it rather than catching an exception.
                return "[DECRYPTION_ERROR]";
            }
        }
    }
}

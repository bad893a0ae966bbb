/*
 * Turns a service-account password into base64 text and back with AES. Each Encrypt draws a new IV
 * and writes it in front of the cipher text, and Decrypt splits that IV off again. Both get the
 * same key from CreateAes, so Decrypt can read any text that Encrypt made.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AgentManager.BLL.Tools
{
    /// <summary>
    /// Encrypts the service account's password stored in service.config, as base64 text of a
    /// random IV followed by the AES cipher text.
    /// </summary>
    public static class PasswordManager
    {
        /// <summary>
        /// The salt is fixed, so every call derives the same 32-byte key from it.
        /// </summary>
        private static readonly byte[] _salt = Encoding.UTF8.GetBytes("AgentManager.BLL.ServiceAccount");

        public static string Encrypt(string password)
        {
            using (Aes aes = CreateAes())
            {
                aes.GenerateIV();
                using (var stream = new MemoryStream())
                {
                    stream.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(password);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    // This runs after the CryptoStream is disposed, which writes the final padded
                    // block, and MemoryStream.ToArray still works once the stream is closed. For
                    // example, an empty password gives 16 IV bytes plus one padding block, 32
                    // bytes in all.
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        public static string Decrypt(string encryptedPassword)
        {
            byte[] data = Convert.FromBase64String(encryptedPassword);
            using (Aes aes = CreateAes())
            {
                // AES blocks are 128 bits, so the first 16 bytes are the IV and the rest is cipher
                // text; data shorter than that makes Array.Copy throw.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var crypto = new CryptoStream(new MemoryStream(data, iv.Length, data.Length - iv.Length), aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            using (var key = new Rfc2898DeriveBytes(nameof(PasswordManager), _salt, 10000))
            {
                aes.Key = key.GetBytes(32);
            }
            return aes;
        }
    }
}

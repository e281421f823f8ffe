using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HAUtility.Encryption
{
    /// <summary>
    /// AES-256-CBC with a random IV: the Base64 text holds the IV followed by the cipher text. The
    /// key is the UTF-8 bytes of a 32-character string.
    /// </summary>
    public static class AES256Cipher
    {
        public static string Encrypt(string plain, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
                        cs.Write(plainBytes, 0, plainBytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Throws FormatException or CryptographicException for text that Encrypt did not make with
        /// this key.
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = CreateAes(key))
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                if (data.Length <= iv.Length)
                {
                    throw new CryptographicException("cipher text too short");
                }
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plainBytes = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Encoding.UTF8.GetBytes(key);
            return aes;
        }
    }
}

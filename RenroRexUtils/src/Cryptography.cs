using System;
using System.Security.Cryptography;
using System.Text;

namespace RenroRex.Utils
{
    public class Cryptography
    {
        private static readonly byte[] salt = Encoding.ASCII.GetBytes("RenroRex.Utils");

        /// <summary>
        /// Encrypts the text with AES, under a key and IV derived from the given key string, and
        /// returns it as Base64.
        /// </summary>
        public static string Encrypt(string key, string text)
        {
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(key, salt, 1000))
            using (Aes aes = Aes.Create())
            {
                aes.Key = derived.GetBytes(32);
                aes.IV = derived.GetBytes(16);
                byte[] plain = Encoding.UTF8.GetBytes(text);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }
    }
}

// Stand-in for the installer host: its value helpers and encryption.
using System;
using System.Security.Cryptography;
using System.Text;
using Kingdee.BOS.Security;

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        /// <summary>
        /// "" for null and DBNull.
        /// </summary>
        public static string GetString(object obj)
        {
            return obj == null || obj is DBNull ? "" : obj.ToString();
        }

        public static bool IsNullOrEmptyOrWhiteSpace(object obj)
        {
            return string.IsNullOrWhiteSpace(GetString(obj));
        }

        public static string Object2String(object obj)
        {
            return obj?.ToString();
        }
    }

    public static class StringUtils
    {
        public static bool IsEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }

    public static class Extentions
    {
        public static string ToBase64(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }
    }

    public static class EncryptDecryptUtil
    {
        /// <summary>
        /// The Base64 of the text's UTF-8 bytes, encrypted.
        /// </summary>
        public static string Encode(string text)
        {
            return new AESEncryptor("EncryptDecryptUtil").Encrypt(Encoding.UTF8.GetBytes(text)).ToBase64();
        }
    }
}

namespace Kingdee.BOS.Security
{
    public class AESEncryptor
    {
        private readonly byte[] key;

        /// <summary>
        /// The AES key is the SHA-256 of the key text.
        /// </summary>
        public AESEncryptor(string key)
        {
            this.key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        }

        /// <summary>
        /// A random IV, then the CBC cipher text.
        /// </summary>
        public byte[] Encrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var iv = RandomNumberGenerator.GetBytes(16);
                var cipher = aes.EncryptCbc(data, iv);
                var result = new byte[iv.Length + cipher.Length];
                iv.CopyTo(result, 0);
                cipher.CopyTo(result, iv.Length);
                return result;
            }
        }
    }
}

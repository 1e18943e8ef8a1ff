/*
 * Hashes the UTF-8 bytes of a string with MD5 and returns the 16-byte digest as Base64, a
 * 24-character string that ends in "==".
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace DesktopApplication.PgpEncrypt
{
    public class PasswordEncrypt
    {
        public string Encrypt(string value)
        {
            using (MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider())
            {
                var encoding = new UTF8Encoding();
                var data = md5Hasher.ComputeHash(encoding.GetBytes(value));
                return Convert.ToBase64String(data);
            }
        }
    }
}

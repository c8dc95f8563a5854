using System;
using System.Security.Cryptography;
using System.Text;

namespace SQLMigrate
{
    /// <summary>
    /// TripleDES keyed with the MD5 hash of a key, the cipher text kept as Base64.
    /// </summary>
    internal static class MD5Crypt
    {
        internal static string Encrypt(byte[] key, byte[] data)
        {
            using (TripleDES des = Create(key))
            using (ICryptoTransform transform = des.CreateEncryptor())
                return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
        }

        /// <summary>
        /// Gives back the UTF-8 text of what Encrypt returned.
        /// </summary>
        internal static string Decrypt(byte[] key, string data)
        {
            byte[] cipher = Convert.FromBase64String(data);
            using (TripleDES des = Create(key))
            using (ICryptoTransform transform = des.CreateDecryptor())
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(cipher, 0, cipher.Length));
        }

        private static TripleDES Create(byte[] key)
        {
            TripleDES des = TripleDES.Create();
            using (MD5 md5 = MD5.Create())
                des.Key = md5.ComputeHash(key);
            // ECB needs no IV, so the Base64 text alone is enough to decrypt.
            des.Mode = CipherMode.ECB;
            return des;
        }
    }
}

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxviVex
{
    /// <summary>
    /// Password encryption for the settings file: AES-256 with a key derived from the pass phrase
    /// (PBKDF2, random salt), a random IV and an HMAC, all in one Base64 string. Null stays null.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// Output is Base64 of salt(16), IV(16), AES-CBC cipher and a 32-byte HMAC-SHA256 of the
        /// first three. A 5-byte text pads to 16 cipher bytes, giving 80 bytes and 108 characters.
        /// </summary>
        public static string Encrypt(string text, string key)
        {
            if (text == null)
                return null;
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            using (var aes = Aes.Create())
            {
                byte[] keys = DeriveKeys(key, salt);
                aes.Key = keys.Take(32).ToArray();
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                byte[] body = salt.Concat(aes.IV).Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                    return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
            }
        }

        /// <summary>
        /// Throws a CryptographicException when the text was not encrypted with this key.
        /// </summary>
        public static string Decrypt(string text, string key)
        {
            if (text == null)
                return null;
            byte[] data = Convert.FromBase64String(text);
            // 80 bytes is the shortest valid input: salt, IV, one padded block and the HMAC.
            if (data.Length < 16 + 16 + 16 + 32)
                throw new CryptographicException("Encrypted text is too short");
            byte[] salt = data.Take(16).ToArray();
            byte[] body = data.Take(data.Length - 32).ToArray();
            byte[] keys = DeriveKeys(key, salt);
            // The HMAC is checked before decrypting, so a wrong key or a changed byte fails here
            // rather than giving wrong text.
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                if (!hmac.ComputeHash(body).SequenceEqual(data.Skip(body.Length)))
                    throw new CryptographicException("Wrong key or damaged text");
            using (var aes = Aes.Create())
            {
                aes.Key = keys.Take(32).ToArray();
                aes.IV = body.Skip(16).Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, 32, body.Length - 32));
            }
        }

        /// <summary>
        /// The first 32 bytes are the AES-256 key and the last 32 the HMAC key. A null pass phrase
        /// is treated as empty.
        /// </summary>
        private static byte[] DeriveKeys(string key, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(key ?? string.Empty, salt, 10000))
                return kdf.GetBytes(64);
        }
    }
}

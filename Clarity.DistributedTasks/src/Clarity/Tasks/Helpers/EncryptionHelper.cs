using System;
using System.Security.Cryptography;
using System.Text;

namespace Clarity.Tasks.Helpers
{
    /// <summary>
    /// AES encryption of the values exchanged with the central server, the key derived by hashing
    /// the pass phrase, and keyed hashes for service tokens. With FIPS forced only FIPS-approved
    /// hashes are used (SHA-256 instead of MD5), so the server must be told which mode is in use.
    /// An encrypted value is Base64 of IV and cipher text.
    /// </summary>
    public static class EncryptionHelper
    {
        private static bool _forceFIPS;

        public static void SetForceFIPS(bool forceFIPS)
        {
            _forceFIPS = forceFIPS;
        }

        public static string Encrypt(string value, string key)
        {
            using (Aes aes = createAes(key, true, _forceFIPS))
            {
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(value);
                byte[] cipher;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string Decrypt(string value, string key)
        {
            return Decrypt(value, key, true, false);
        }

        /// <param name="emptyOnFailure">a value that does not decrypt with this key gives "" instead of an exception</param>
        public static string Decrypt(string value, string key, bool useHashing, bool emptyOnFailure)
        {
            return decrypt(value, key, useHashing, _forceFIPS, emptyOnFailure);
        }

        public static string DecryptAES(string value, string key)
        {
            return Decrypt(value, key);
        }

        /// <summary>
        /// Decrypts a value whose key was derived with SHA-256 (as under FIPS), whatever the mode.
        /// </summary>
        public static string DecryptSHA256(string value, string key, bool emptyOnFailure)
        {
            return decrypt(value, key, true, true, emptyOnFailure);
        }

        public static string HashToReadable(string value, string key)
        {
            using (HMAC hmac = _forceFIPS ? (HMAC)new HMACSHA256(Encoding.UTF8.GetBytes(key)) : new HMACMD5(Encoding.UTF8.GetBytes(key)))
            {
                return toHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        public static string HashToReadable256(string value, string key)
        {
            using (HMAC hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return toHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        private static string decrypt(string value, string key, bool useHashing, bool fips, bool emptyOnFailure)
        {
            if (value == "")
            {
                return value; // an unset secret, as the server hands it
            }
            try
            {
                byte[] data = Convert.FromBase64String(value);
                using (Aes aes = createAes(key, useHashing, fips))
                {
                    int ivLength = aes.BlockSize / 8;
                    int cipherLength = data.Length - ivLength;
                    byte[] iv = new byte[ivLength];
                    Buffer.BlockCopy(data, 0, iv, 0, ivLength);
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(data, ivLength, cipherLength);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception e) when (emptyOnFailure && (e is CryptographicException || e is FormatException))
            {
                return "";
            }
        }

        private static Aes createAes(string key, bool useHashing, bool fips)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            if (useHashing)
            {
                using (HashAlgorithm hash = fips ? (HashAlgorithm)SHA256.Create() : MD5.Create())
                {
                    keyBytes = hash.ComputeHash(keyBytes);
                }
            }
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = keyBytes;
            return aes;
        }

        private static string toHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}

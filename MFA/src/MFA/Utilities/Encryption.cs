using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Security;

namespace MFA.Utilities
{
    /// <summary>
    /// Keys, the post-authentication token and the string encryptions of the appliance. The string
    /// encryptions are AES-256 (CBC) with an HMAC-SHA256 over the result, keyed from the setting
    /// "EncryptionKey"; each version has its own key, and tampered or foreign input fails with a
    /// CryptographicException.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// Formats of protected data (FormatSAData); the name is the prefix of the data.
        /// </summary>
        public enum DataVer
        {
            v2let
        }

        /// <summary>
        /// A field of the post-authentication token in the named cookie: a forms-authentication
        /// ticket whose version is the shared secret and whose user data lists the fields
        /// separated by commas (field 1 is the user id). Empty when there is no valid token.
        /// </summary>
        public static string GetTokenData(string cookieName, string sharedSecret, int index)
        {
            var cookie = HttpContext.Current.Request.Cookies[cookieName];
            if (cookie == null || string.IsNullOrEmpty(cookie.Value))
                return "";
            var ticket = FormsAuthentication.Decrypt(cookie.Value);
            if (ticket == null || ticket.Expired || ticket.Version != Convert.ToInt16(sharedSecret))
                return "";
            var fields = ticket.UserData.Split(',');
            return index < fields.Length ? fields[index] : "";
        }

        /// <summary>
        /// A random key: the SHA-256 hash of 32 random bytes, as hex.
        /// </summary>
        public static string GenerateSHA256Key()
        {
            using (var sha = SHA256.Create())
                return ToHex(sha.ComputeHash(RandomBytes(32)));
        }

        /// <summary>
        /// A random key: the SHA-1 hash of 20 random bytes, as hex.
        /// </summary>
        public static string GenerateSHA1Key()
        {
            using (var sha = SHA1.Create())
                return ToHex(sha.ComputeHash(RandomBytes(20)));
        }

        public static string EncryptString2(string plainText)
        {
            return Encrypt(plainText, "2");
        }

        public static string DecryptString2(string cipherText)
        {
            return Decrypt(cipherText, "2");
        }

        public static string EncryptString3(string plainText)
        {
            return Encrypt(plainText, "3");
        }

        public static string DecryptString3(string cipherText)
        {
            return Decrypt(cipherText, "3");
        }

        /// <summary>
        /// Protects data for a browser cookie or the profile. A non-empty owner is bound into the
        /// data, so ParseSAData gives it back only for that owner.
        /// </summary>
        public static string FormatSAData(string owner, string content, DataVer version)
        {
            return version + ":" + Encrypt((owner ?? "") + "\n" + content, version.ToString());
        }

        /// <summary>
        /// The content of data made by FormatSAData, for the given owner (data made without an
        /// owner belongs to every owner).
        /// </summary>
        public static string ParseSAData(string owner, string data)
        {
            var separator = data.IndexOf(':');
            DataVer version;
            if (separator < 0 || !Enum.TryParse(data.Substring(0, separator), out version))
                throw new CryptographicException("Unknown data format.");
            var plain = Decrypt(data.Substring(separator + 1), version.ToString());
            var dataOwner = plain.Substring(0, plain.IndexOf('\n'));
            if (dataOwner.Length > 0 && !string.Equals(dataOwner, owner, StringComparison.InvariantCultureIgnoreCase))
                throw new CryptographicException("The data belongs to another owner.");
            return plain.Substring(dataOwner.Length + 1);
        }

        private static string Encrypt(string plainText, string keyVersion)
        {
            byte[] encryptionKey, macKey;
            Keys(keyVersion, out encryptionKey, out macKey);
            using (var aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(plainText);
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                var data = new byte[aes.IV.Length + cipher.Length + 32];
                Buffer.BlockCopy(aes.IV, 0, data, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, data, aes.IV.Length, cipher.Length);
                using (var hmac = new HMACSHA256(macKey))
                    Buffer.BlockCopy(hmac.ComputeHash(data, 0, data.Length - 32), 0, data, data.Length - 32, 32);
                return Convert.ToBase64String(data);
            }
        }

        private static string Decrypt(string cipherText, string keyVersion)
        {
            byte[] encryptionKey, macKey;
            Keys(keyVersion, out encryptionKey, out macKey);
            byte[] data;
            try
            {
                data = Convert.FromBase64String(cipherText);
            }
            catch (FormatException ex)
            {
                throw new CryptographicException(ex.Message);
            }
            if (data.Length < 16 + 16 + 32)
                throw new CryptographicException("The data is too short.");
            using (var hmac = new HMACSHA256(macKey))
            {
                var mac = hmac.ComputeHash(data, 0, data.Length - 32);
                var difference = 0;
                for (var i = 0; i < 32; i++)
                    difference |= mac[i] ^ data[data.Length - 32 + i];
                if (difference != 0)
                    throw new CryptographicException("The data has been changed or was protected with another key.");
            }
            using (var aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                var iv = new byte[16];
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16 - 32));
            }
        }

        private static void Keys(string keyVersion, out byte[] encryptionKey, out byte[] macKey)
        {
            var secret = Tools.ReadAppSettings("EncryptionKey", "");
            if (string.IsNullOrEmpty(secret))
                throw new ConfigurationErrorsException("The setting EncryptionKey is missing.");
            using (var derive = new Rfc2898DeriveBytes(secret, Encoding.UTF8.GetBytes("NorsaNo.Encryption." + keyVersion), 1000))
            {
                encryptionKey = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}

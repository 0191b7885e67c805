using System;
using System.Security.Cryptography;

namespace MFA.Utilities
{
    /// <summary>
    /// Keys, hashes and the string encryptions of the appliance.
    /// </summary>
    public static partial class Encryption
    {
        /// <summary>
        /// A random key: the SHA-256 hash of 32 random bytes, as hex.
        /// </summary>
        public static string GenerateSHA256Key()
        {
            using (var sha = SHA256.Create())
                return ToHex(sha.ComputeHash(RandomBytes(32)));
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

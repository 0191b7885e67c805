/*
 * Builds random strings of letters and digits, one character per byte from the cryptographic
 * random generator, 32 characters unless a size is given.
 */
using System.Security.Cryptography;
using System.Text;

namespace Net.NorsaNo.Crypto
{
    /// <summary>
    /// Random strings from the cryptographic generator, of letters and digits.
    /// </summary>
    public class CRIHelper
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public string GenerateCRI()
        {
            return GenerateCRI(32);
        }

        public string GenerateCRI(int size)
        {
            var bytes = new byte[size];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            var result = new StringBuilder(size);
            foreach (var b in bytes)
                result.Append(Characters[b % Characters.Length]);
            return result.ToString();
        }
    }
}

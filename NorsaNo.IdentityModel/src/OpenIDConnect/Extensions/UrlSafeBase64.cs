using System;
using System.Text;

namespace NorsaNo.IdentityModel.OpenIDConnect.Extensions
{
    /// <summary>
    /// Base64url without padding (RFC 4648 section 5), for codes, tokens, hashes and JWK values.
    /// </summary>
    public static class UrlSafeBase64
    {
        public static string Encode(this byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Encodes the UTF-8 bytes of the text.
        /// </summary>
        public static string Encode(this string data)
        {
            return Encode(Encoding.UTF8.GetBytes(data));
        }

        public static byte[] DecodeToBytes(this string data)
        {
            var base64 = data.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        public static string DecodeToString(this string data)
        {
            return Encoding.UTF8.GetString(DecodeToBytes(data));
        }
    }
}

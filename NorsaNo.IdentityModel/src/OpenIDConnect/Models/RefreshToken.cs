/*
 * Holds refresh-token fields and turns them into an opaque string and back: the JSON (nulls
 * omitted) is encrypted with Encryption.EncryptString3 and then URL-safe base64 encoded, and
 * decryption reverses the steps.
 */
using System;
using MFA.Utilities;
using Newtonsoft.Json;
using NorsaNo.IdentityModel.OpenIDConnect.Extensions;

namespace NorsaNo.IdentityModel.OpenIDConnect.Models
{
    public class RefreshToken
    {
        public string rid { get; set; }
        public string id { get; set; }
        public string sub { get; set; }
        public DateTime exp { get; set; }
        public string scps { get; set; }
        public long at { get; set; }
        public int chk { get; set; }

        /// <summary>
        /// Any serialization or encryption failure is logged and returns an empty string instead of
        /// throwing, so callers have to treat an empty result as failure.
        /// </summary>
        public string EncryptRefreshToken()
        {
            try
            {
                var jsonToken = JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                var encryptedToken = Encryption.EncryptString3(jsonToken);
                return UrlSafeBase64.Encode(encryptedToken);
            }
            catch (Exception exc)
            {
                Debug.Show(string.Format("[RefreshToken].[EncryptRefreshToken]: Exception: {0}", exc));
                return string.Empty;
            }
        }

        /// <summary>
        /// Undoes EncryptRefreshToken in reverse order: base64 decode, decrypt, then deserialize.
        /// Any failure along the way, including a malformed input, is logged and returns null.
        /// </summary>
        public static RefreshToken DecryptRefreshToken(string encrypted)
        {
            try
            {
                var encryptedToken = UrlSafeBase64.DecodeToString(encrypted);
                var jsonToken = Encryption.DecryptString3(encryptedToken);
                return JsonConvert.DeserializeObject<RefreshToken>(jsonToken);
            }
            catch (Exception exc)
            {
                Debug.Show(string.Format("[RefreshToken].[DecryptRefreshToken]: Exception: {0}", exc));
                return null;
            }
        }
    }
}

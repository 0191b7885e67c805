/*
 * Turns the fields of an issued authorization code into an opaque string and back. EncryptAuthCode
 * serializes the object to JSON without its null properties, encrypts it with
 * Encryption.EncryptString3 and then applies the Encode extension. DecryptAuthCode undoes these
 * steps in reverse order. Both catch every exception, log it through Debug.Show and return an
 * empty string or null instead, so callers must check for those values.
 */
using System;
using Newtonsoft.Json;
using NorsaNo.IdentityModel.OpenIDConnect.Extensions;
using System.IdentityModel.Tokens;
using System.Security.Claims;
using MFA.Utilities;
using System.Security.Cryptography;

namespace NorsaNo.IdentityModel.OpenIDConnect.Models
{
    public class AuthorizationCode
    {
        public string id { get; set; }
        public DateTime exp { get; set; }
        public string uri { get; set; }
        public string sub { get; set; }
        /// <summary>
        /// Authorization time in epoch seconds, as TokenService fills it through ToEpoch; exp, by
        /// contrast, is a UTC DateTime.
        /// </summary>
        public long at { get; set; }
        public string scp { get; set; }
        public string nce { get; set; }

        public string EncryptAuthCode()
        {
            try
            {
                var encryptedAuthString = Encryption.EncryptString3(JsonConvert.SerializeObject(this,Formatting.None,new JsonSerializerSettings{NullValueHandling = NullValueHandling.Ignore}));
                return encryptedAuthString.Encode();
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[AuthorizationCode].[EncryptAuthCode]: Exception: {0}", ex));
                return string.Empty;
            }
        }

        public static AuthorizationCode DecryptAuthCode(string encrypted)
        {
            try
            {
                var encryptedAuthString = encrypted.DecodeToString();
                return JsonConvert.DeserializeObject<AuthorizationCode>(Encryption.DecryptString3(encryptedAuthString));
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[AuthorizationCode].[DecryptAuthCode]: Exception: {0}", ex));
                return null;
            }
        }
    }
}

/*
 * Helpers for the current web request: encoding a value to Base64, reading a user name from the
 * post-auth token, resolving the SAML subject, setting HttpContext.User and the profile, and
 * composing the realm name. The members that touch HttpContext.Current need a live request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Text;

namespace NorsaNo.IdentityModel
{
    internal static class SAEnvironment
    {
        /// <summary>
        /// A GUID string is encoded from its 16 raw bytes, which gives 24 characters; any other
        /// text is encoded from its ASCII bytes. A null value fails TryParse and then makes
        /// GetBytes throw, and the catch returns an empty string.
        /// </summary>
        public static string GetBase64Value(string value)
        {
            var result = "";

            try
            {
                Guid guid;
                if (Guid.TryParse(value, out guid))
                {
                    result = Convert.ToBase64String(guid.ToByteArray());
                }
                else
                {
                    result = Convert.ToBase64String(Encoding.ASCII.GetBytes(value));
                }
            }
            catch
            {
            }
            return result;
        }

        public static string GetUserNameFromToken()
        {
            return MFA.Utilities.Encryption.GetTokenData(cAppSettingIndex.POSTAUTH_COOKIE_NAME.ToSettingValue(),
                cAppSettingIndex.NORSANO_SET_SHARED_SECRET.ToSettingValue(), 1);
        }

        public static void InitializeProfile(string username)
        {
            System.Web.HttpContext.Current.Profile.Initialize(username, true);
        }

        public static string GetSAMLUserName(string username)
        {
            return MFA.Utilities.Tools.GetCaseData(cAppSettingIndex.SAML_SUBJECT_ID.ToSettingValue(), username, username, true, null);
        }

        /// <summary>
        /// The principal carries one fixed role name.
        /// </summary>
        public static void SetASPPrincipal(string username)
        {
            System.Web.HttpContext.Current.User =
                new System.Security.Principal.GenericPrincipal(
                    new System.Security.Principal.GenericIdentity(username), new string[] {"dummy"});
        }

        /// <summary>
        /// Realm number 3 gives "NorsaNo3".
        /// </summary>
        public static string GetRealmName()
        {
            return $"NorsaNo{MFA.Utilities.Tools.GetRealmNumber()}";
        }
    }
}

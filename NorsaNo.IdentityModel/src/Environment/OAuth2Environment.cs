/*
 * Reads the signed-in user ID from the post-authentication cookie for OAuth2 flows. A blank result
 * becomes "EMPTY" and any exception becomes "Empty", so the property never throws.
 */
using MFA.Utilities;
using System;
using System.Configuration;

namespace NorsaNo.IdentityModel.Environment
{
    /// <summary>
    /// OAuth2 Environment
    /// </summary>
    public static class OAuth2Environment
    {
        /// <summary>
        /// Gets the UserID that was put into the authentication cookie by NorsaNo
        /// </summary>
        public static string LoginUserIDFromPostAuthCookie
        {
            get
            {
                try
                {
                    string cookieUserID = "";

                    // The cookie name and shared secret both come from appSettings, and a missing
                    // key passes null to GetTokenData.
                    cookieUserID = Encryption.GetTokenData(ConfigurationManager.AppSettings["PostAuthCookieName"], ConfigurationManager.AppSettings["SetSharedSecret"], 1);

                    if (String.IsNullOrWhiteSpace(cookieUserID))
                        cookieUserID = "EMPTY";

                    return cookieUserID;
                }
                catch
                {
                    return "Empty";
                }
            }
        }
    }
}

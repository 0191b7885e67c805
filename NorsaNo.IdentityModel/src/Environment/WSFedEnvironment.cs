using MFA.Utilities;
using System;
using System.Configuration;

namespace NorsaNo.IdentityModel.Environment
{
    /// <summary>
    /// UserProfile based environment information for WS-Federation provider
    /// </summary>
    public static class WSFedEnvironment
    {
        /// <summary>
        /// Gets the UserID that was put into the authentication cookie by NorsaNo
        /// </summary>
        public static string LoginUserIDFromPostAuthCookie
        {
            // Never throws: a failed read or decode is caught and reported as a string, so the
            // result is never null.
            get
            {
                try
                {
                    string cookieUserID = "";

                    cookieUserID = Encryption.GetTokenData(ConfigurationManager.AppSettings["PostAuthCookieName"], ConfigurationManager.AppSettings["SetSharedSecret"], 1);

                    // A blank or null user ID becomes "EMPTY", while a caught exception gives
                    // "Empty"; compare case-sensitively with care.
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

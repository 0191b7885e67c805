/*
 * Returns the user ID stored in the post-authentication cookie, taking the cookie name and shared
 * secret from cAppSettingIndex settings through NorsaNoExtension.ToSettingValue.
 */
using MFA.Utilities;
using System;

namespace NorsaNo.IdentityModel.Environment
{
    public static class WebEnvironment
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

                    cookieUserID = Encryption.GetTokenData(NorsaNoExtension.ToSettingValue(cAppSettingIndex.COOKIE_POSTAUTH_NAME), NorsaNoExtension.ToSettingValue(cAppSettingIndex.GENERAL_SHARED_SECRET), 1);

                    // A blank or whitespace ID becomes "EMPTY". Any exception, including a failing
                    // setting lookup, becomes "Empty", so callers always get a non-null string.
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

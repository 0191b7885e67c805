using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Profile;
using MFA.WebControls.Interfaces;

namespace MFA.Utilities
{
    /// <summary>
    /// Shared helpers of the appliance: settings, realm, certificates, cookies, user data.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Reads an appSettings value; the default is returned when the key is absent.
        /// </summary>
        public static string ReadAppSettings(string key, string defaultValue = null)
        {
            var value = ConfigurationManager.AppSettings[key];
            return value ?? defaultValue;
        }

        /// <summary>
        /// Reads a boolean appSettings value ("true"/"false" or "1"/"0").
        /// </summary>
        public static bool ReadBooleanAppSettings(string key, bool defaultValue = false)
        {
            var value = ReadAppSettings(key, "").Trim();
            bool result;
            if (bool.TryParse(value, out result))
                return result;
            if (value == "1" || value == "0")
                return value == "1";
            return defaultValue;
        }

        public static int ReadIntAppSettings(string key, int defaultValue)
        {
            int result;
            return int.TryParse(ReadAppSettings(key, ""), out result) ? result : defaultValue;
        }

        /// <summary>
        /// The realm number of this appliance (setting "RealmNumber"); a negative number means the
        /// realm names carry no number.
        /// </summary>
        public static int GetRealmNumber()
        {
            return ReadIntAppSettings("RealmNumber", -1);
        }

        /// <summary>
        /// The realm's name: "NorsaNo" with the realm number, if any.
        /// </summary>
        public static string RealmName()
        {
            var realm = GetRealmNumber();
            return "NorsaNo" + (realm < 0 ? "" : realm.ToString());
        }

        /// <summary>
        /// Looks a certificate up in a store (whether or not its chain is trusted); null when
        /// nothing matches.
        /// </summary>
        public static X509Certificate2 FindCertificate(StoreLocation location, StoreName name, X509FindType findType, string findValue)
        {
            if (string.IsNullOrEmpty(findValue))
                return null;

            var store = new X509Store(name, location);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                var found = store.Certificates.Find(findType, findValue, false);
                return found.Count > 0 ? found[0] : null;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Removes from a request value what could break out of markup or a header: angle
        /// brackets, quotes and control characters. Null stays null.
        /// </summary>
        public static string SanitizeUserInput(this string input)
        {
            if (input == null)
                return null;
            var result = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                if (c != '<' && c != '>' && c != '"' && c != '\'' && !char.IsControl(c))
                    result.Append(c);
            }
            return result.ToString().Trim();
        }

        #region User data by field index

        /// <summary>
        /// The profile property that a field index names: 1 FirstName, 2 LastName, 3-6 Phone1-4,
        /// 7/10 Email1, 8/11 Email2, 9 AuxID1, 12-20 AuxID2-10, 27/29 Email3, 28/30 Email4. Empty
        /// for any other index.
        /// </summary>
        public static string GetProfilePropertyFromIndex(string index)
        {
            switch (index)
            {
                case "1": return "FirstName";
                case "2": return "LastName";
                case "3": return "Phone1";
                case "4": return "Phone2";
                case "5": return "Phone3";
                case "6": return "Phone4";
                case "7":
                case "10": return "Email1";
                case "8":
                case "11": return "Email2";
                case "27":
                case "29": return "Email3";
                case "28":
                case "30": return "Email4";
                case "9": return "AuxID1";
                case "12": return "AuxID2";
                case "13": return "AuxID3";
                case "14": return "AuxID4";
                case "15": return "AuxID5";
                case "16": return "AuxID6";
                case "17": return "AuxID7";
                case "18": return "AuxID8";
                case "19": return "AuxID9";
                case "20": return "AuxID10";
                default: return "";
            }
        }

        /// <summary>
        /// The user attribute a field index selects (see GetProfilePropertyFromIndex; 0 is the user
        /// id, 21-25 the GlobalAuxID1-5 settings, 10/11/29/30 the part of an e-mail address before
        /// the @). It is read from the given user, or from the stored profile of userId when
        /// fromProfile is set or no user is given. The default comes back for an unknown index or
        /// an empty value.
        /// </summary>
        public static string GetCaseData(string fieldIndex, string userId, string defaultValue, bool fromProfile, IContextUser user)
        {
            string value;
            switch (fieldIndex)
            {
                case "0":
                    value = userId;
                    break;
                case "21":
                case "22":
                case "23":
                case "24":
                case "25":
                    value = ReadAppSettings("GlobalAuxID" + (int.Parse(fieldIndex) - 20), "");
                    break;
                default:
                    var property = GetProfilePropertyFromIndex(fieldIndex);
                    if (property.Length == 0)
                        return defaultValue;
                    if (fromProfile || user == null)
                        value = ProfileBase.Create(userId).GetPropertyValue(property) as string;
                    else
                        value = user.GetType().GetProperty(property).GetValue(user, null) as string;
                    if (value != null && (fieldIndex == "10" || fieldIndex == "11" || fieldIndex == "29" || fieldIndex == "30") && value.IndexOf('@') > 0)
                        value = value.Substring(0, value.IndexOf('@'));
                    break;
            }
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// An attribute of a profile provider's configuration in web.config (the default provider
        /// when providerName is empty); defaultValue when the attribute is not set.
        /// </summary>
        public static string GetProfileProviderAttribute(string attributeName, string providerName, string defaultValue)
        {
            var section = (ProfileSection)WebConfigurationManager.GetSection("system.web/profile");
            var provider = section.Providers[string.IsNullOrEmpty(providerName) ? section.DefaultProvider : providerName];
            return (provider != null ? provider.Parameters[attributeName] : null) ?? defaultValue;
        }

        #endregion

        #region Cookies

        /// <summary>
        /// The cookie that keeps a browser's persistent sign-in token.
        /// </summary>
        public static string MobileCookieName()
        {
            return "sa_token." + RealmName();
        }

        /// <summary>
        /// The cookie that tells the pages when the session times out.
        /// </summary>
        public static string SessionTimeOutCookieName()
        {
            return "sa_timeout." + RealmName();
        }

        /// <summary>
        /// The common beginning of the device-fingerprint cookies of desktops or mobiles.
        /// </summary>
        public static string FPCookieNamePrefix(bool isMobile)
        {
            return isMobile ? "sa_mfp" : "sa_fp";
        }

        /// <summary>
        /// The device-fingerprint cookie of a user: the prefix and a hash of the user key, so the
        /// name does not give the user away. Empty (no cookie) without a user key.
        /// </summary>
        public static string FPCookieName(string userKey, bool isMobile)
        {
            if (string.IsNullOrEmpty(userKey))
                return "";
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(userKey.ToLowerInvariant() + "@" + RealmName()));
                return FPCookieNamePrefix(isMobile) + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Writes the cookie to the response with the given expiry and value, replacing a cookie
        /// of the same name; an expiry in the past removes it from the browser.
        /// </summary>
        public static void SetCookie(HttpCookie cookie, DateTime expires, string value)
        {
            cookie.Value = value;
            cookie.Expires = expires;
            cookie.HttpOnly = true;
            HttpContext.Current.Response.Cookies.Set(cookie);
        }

        /// <summary>
        /// Adds a new cookie to the response with the given expiry and value.
        /// </summary>
        public static void AddCookie(HttpCookie cookie, DateTime expires, string value)
        {
            cookie.Value = value;
            cookie.Expires = expires;
            cookie.HttpOnly = true;
            HttpContext.Current.Response.Cookies.Add(cookie);
        }

        #endregion

        /// <summary>
        /// The address of the client of the current request.
        /// </summary>
        public static string GetClientHostAddress()
        {
            return HttpContext.Current.Request.UserHostAddress;
        }

        public static DateTime GetDatePart(DateTime value)
        {
            return value.Date;
        }

        /// <summary>
        /// Sends an e-mail through the SMTP settings of web.config (system.net/mailSettings); a
        /// relative pickup directory is taken from the application's folder.
        /// </summary>
        public static void SendEmail(List<string> recipients, string sender, string subject, string body, bool isHtml, string displayName)
        {
            using (var message = new MailMessage())
            {
                message.From = new MailAddress(sender, displayName);
                foreach (var recipient in recipients)
                {
                    if (!string.IsNullOrEmpty(recipient))
                        message.To.Add(recipient);
                }
                message.Subject = subject;
                message.Body = body;
                message.IsBodyHtml = isHtml;
                using (var client = new SmtpClient())
                {
                    var smtp = (System.Net.Configuration.SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                    if (smtp != null && smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                    {
                        client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                        client.PickupDirectoryLocation = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, smtp.SpecifiedPickupDirectory.PickupDirectoryLocation);
                    }
                    client.Send(message);
                }
            }
        }
    }
}

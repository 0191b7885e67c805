using System;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace MFA.Utilities
{
    /// <summary>
    /// Shared helpers of the appliance: settings, realm, certificates.
    /// </summary>
    public static partial class Tools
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
        /// The realm number of this appliance (setting "RealmNumber"); a negative number means the
        /// realm names carry no number.
        /// </summary>
        public static int GetRealmNumber()
        {
            int realm;
            return int.TryParse(ReadAppSettings("RealmNumber", "-1"), out realm) ? realm : -1;
        }

        /// <summary>
        /// Looks a certificate up in a store (whether or not its chain is trusted); null when nothing matches.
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
    }
}

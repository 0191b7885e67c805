using System;
using System.Security.Cryptography;
using MFA.Utilities;

namespace NorsaNo.Environment
{
    /// <summary>
    /// The state of the appliance's licence key; the default means a valid key.
    /// </summary>
    public enum LicenseStatus
    {
        LICENSE_VALID,
        LICENSE_WARNING,
        LICENSE_EXPIRED,
        LICENSE_NOT_YET_VALID,
        NO_LICENSE
    }

    /// <summary>
    /// Reads and applies licence keys. A key is "companyGuid,warningDate,expirationDate",
    /// encrypted (Encryption.EncryptString3); it is valid for the licensed company until the
    /// expiration date, with a warning from the warning date.
    /// </summary>
    public static class LicenseHandler
    {
        /// <summary>
        /// Applies a key from the licence server; false (and nothing changes) when it is no valid
        /// key for this company.
        /// </summary>
        public static bool SetLicenseKey(string key)
        {
            DateTime expiration, warning;
            if (Evaluate(key, out expiration, out warning) == LicenseStatus.NO_LICENSE)
                return false;
            ApplianceEnvironment.LicenseKey = key;
            return true;
        }

        /// <summary>
        /// True when the present key is valid (possibly in its warning period); its dates come
        /// back in the out parameters.
        /// </summary>
        public static bool CheckLicenseKeyStatus(out DateTime expiration, out DateTime warning)
        {
            var status = Evaluate(ApplianceEnvironment.LicenseKey, out expiration, out warning);
            return status == LicenseStatus.LICENSE_VALID || status == LicenseStatus.LICENSE_WARNING;
        }

        internal static LicenseStatus Evaluate(string key, out DateTime expiration, out DateTime warning)
        {
            expiration = DateTime.MinValue;
            warning = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(key))
                return LicenseStatus.NO_LICENSE;
            string[] fields;
            try
            {
                fields = Encryption.DecryptString3(key).Split(',');
            }
            catch (CryptographicException)
            {
                return LicenseStatus.NO_LICENSE;
            }
            var company = (MFC.NorsaNo.License.CompanyClass.GetResource("CompanyGUID") ?? "").Replace("-", "").Trim().ToLower();
            if (fields.Length < 3 || fields[0] != company || !DateTime.TryParse(fields[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out warning)
                || !DateTime.TryParse(fields[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out expiration))
                return LicenseStatus.NO_LICENSE;
            if (DateTime.UtcNow > expiration.ToUniversalTime())
                return LicenseStatus.LICENSE_EXPIRED;
            return DateTime.UtcNow > warning.ToUniversalTime() ? LicenseStatus.LICENSE_WARNING : LicenseStatus.LICENSE_VALID;
        }
    }
}

using System;
using System.Security.Cryptography.X509Certificates;
using MFA.Utilities;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.Environment
{
    /// <summary>
    /// The appliance's settings, read from the appSettings of web.config (the key is the property
    /// name unless noted), with the defaults given here.
    /// </summary>
    public static class ApplianceEnvironment
    {
        private static string _licenseKey;

        /// <summary>
        /// The company and appliance this installation runs for (CompanyClass resources), kept in
        /// the application once built.
        /// </summary>
        public static IApplianceInformation ApplianceInfo
        {
            get { return MFA.WebControls.CurrentContext.ApplianceInfo; }
        }

        /// <summary>
        /// The licence key the appliance runs with, as the licence server issued it; none until one
        /// is applied (LicenseHandler.SetLicenseKey).
        /// </summary>
        public static string LicenseKey
        {
            get { return _licenseKey; }
            set { _licenseKey = value; }
        }

        /// <summary>
        /// The state of the licence key.
        /// </summary>
        public static LicenseStatus LicenseStatus
        {
            get
            {
                DateTime expiration, warning;
                return LicenseHandler.Evaluate(LicenseKey, out expiration, out warning);
            }
        }

        /// <summary>
        /// 1: reaching the multi-factor attempt limit also locks the account.
        /// </summary>
        public static int LockAD { get { return Tools.ReadIntAppSettings("LockAD", 0); } }

        public static bool MultiFactorThrottleEnabled { get { return Tools.ReadBooleanAppSettings("MultiFactorThrottleEnabled", false); } }

        public static int MultiFactorThrottleCount { get { return Tools.ReadIntAppSettings("MultiFactorThrottleCount", 5); } }

        /// <summary>
        /// The window, in minutes, in which multi-factor attempts count.
        /// </summary>
        public static int MultiFactorThrottleInterval { get { return Tools.ReadIntAppSettings("MultiFactorThrottleInterval", 15); } }

        /// <summary>
        /// The profile property that keeps the multi-factor attempts, or "session" to keep them
        /// with the sign-in only.
        /// </summary>
        public static string MultiFactorThrottleField { get { return Tools.ReadAppSettings("MultiFactorThrottleField", "session"); } }

        /// <summary>
        /// Password throttling (ThrottleManager): on or off, the failed attempts allowed, and the
        /// window in minutes in which they count.
        /// </summary>
        public static bool ThrottleEnabled { get { return Tools.ReadBooleanAppSettings("ThrottleEnabled", false); } }

        public static int ThrottleCount { get { return Tools.ReadIntAppSettings("ThrottleCount", 5); } }

        public static int ThrottleInterval { get { return Tools.ReadIntAppSettings("ThrottleInterval", 15); } }

        public static string PostAuthCookieName { get { return Tools.ReadAppSettings("PostAuthCookieName", "sa_postauth"); } }

        public static string PreAuthCookieName { get { return Tools.ReadAppSettings("PreAuthCookieName", "sa_preauth"); } }

        /// <summary>
        /// The shared secret (setting "SetSharedSecret"), a number that versions the appliance's
        /// authentication tickets.
        /// </summary>
        public static string SharedSecret { get { return Tools.ReadAppSettings("SetSharedSecret", "1"); } }

        public static bool UseTransformationEngine { get { return Tools.ReadBooleanAppSettings("UseTransformationEngine", false); } }

        private static T ReadEnum<T>(string key, T defaultValue) where T : struct
        {
            T value;
            return Enum.TryParse(Tools.ReadAppSettings(key, ""), true, out value) ? value : defaultValue;
        }

        private static float ReadFloat(string key, float defaultValue)
        {
            float value;
            return float.TryParse(Tools.ReadAppSettings(key, ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static class Certificate
        {
            /// <summary>
            /// The appliance's SSL certificate, also the signing certificate of SAML tokens: the one
            /// whose serial number the setting "SSLCertSerial" gives, in LocalMachine\My.
            /// </summary>
            public static X509Certificate2 SSLCert
            {
                get { return Tools.FindCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySerialNumber, Tools.ReadAppSettings("SSLCertSerial", "")); }
            }

            /// <summary>
            /// A second factor re-issues the browser's token instead of accepting the present one.
            /// </summary>
            public static bool RenewCert { get { return Tools.ReadBooleanAppSettings("RenewCert", false); } }

            public static bool CheckCRL { get { return Tools.ReadBooleanAppSettings("CheckCRL", false); } }
        }

        public static class Fingerprint
        {
            public static bool AllowOneFPCookieOnly { get { return Tools.ReadBooleanAppSettings("AllowOneFPCookieOnly", false); } }

            /// <summary>
            /// Lifetime of a desktop's fingerprint cookie, in hours.
            /// </summary>
            public static double DesktopCookieExpireLength { get { return Tools.ReadIntAppSettings("DesktopCookieExpireLength", 720); } }

            public static double MobileCookieExpireLength { get { return Tools.ReadIntAppSettings("MobileCookieExpireLength", 720); } }

            public static bool DesktopCookieFPIdMatch { get { return Tools.ReadBooleanAppSettings("DesktopCookieFPIdMatch", false); } }

            public static bool MobileCookieFPIdMatch { get { return Tools.ReadBooleanAppSettings("MobileCookieFPIdMatch", false); } }

            public static MFAEnums.DFPDesktopMode DesktopMode { get { return ReadEnum("DFPDesktopMode", MFAEnums.DFPDesktopMode.Standard); } }

            public static MFAEnums.DFPMobileMode MobileMode { get { return ReadEnum("DFPMobileMode", MFAEnums.DFPMobileMode.Standard); } }

            /// <summary>
            /// The share (0 to 1) of fingerprint attributes that must match for a match, and for an
            /// update of the stored fingerprint.
            /// </summary>
            public static float MatchScore { get { return ReadFloat("FPMatchScore", 0.9f); } }

            public static float UpdateScore { get { return ReadFloat("FPUpdateScore", 0.7f); } }

            public static float MobileMatchScore { get { return ReadFloat("FPMobileMatchScore", 0.9f); } }

            public static float MobileUpdateScore { get { return ReadFloat("FPMobileUpdateScore", 0.7f); } }
        }

        public static class RegistrationMethod
        {
            public static MFAEnums.RegistrationEmailType Email1Enabled { get { return ReadEnum("Email1Enabled", MFAEnums.RegistrationEmailType.Enabled); } }

            public static MFAEnums.RegistrationEmailType Email2Enabled { get { return ReadEnum("Email2Enabled", MFAEnums.RegistrationEmailType.Enabled); } }

            public static MFAEnums.RegistrationEmailType Email3Enabled { get { return ReadEnum("Email3Enabled", MFAEnums.RegistrationEmailType.Disabled); } }

            public static MFAEnums.RegistrationEmailType Email4Enabled { get { return ReadEnum("Email4Enabled", MFAEnums.RegistrationEmailType.Disabled); } }

            public static MFAEnums.RegistrationPhoneType Phone1Enabled { get { return ReadEnum("Phone1Enabled", MFAEnums.RegistrationPhoneType.Enabled); } }

            public static MFAEnums.RegistrationPhoneType Phone2Enabled { get { return ReadEnum("Phone2Enabled", MFAEnums.RegistrationPhoneType.Enabled); } }

            public static MFAEnums.RegistrationPhoneType Phone3Enabled { get { return ReadEnum("Phone3Enabled", MFAEnums.RegistrationPhoneType.Disabled); } }

            public static MFAEnums.RegistrationPhoneType Phone4Enabled { get { return ReadEnum("Phone4Enabled", MFAEnums.RegistrationPhoneType.Disabled); } }

            public static string HelpdeskEmail { get { return Tools.ReadAppSettings("HelpdeskEmail", ""); } }

            public static string HelpdeskEmail2 { get { return Tools.ReadAppSettings("HelpdeskEmail2", ""); } }

            public static string HelpdeskPhone { get { return Tools.ReadAppSettings("HelpdeskPhone", ""); } }

            public static string HelpdeskPhone2 { get { return Tools.ReadAppSettings("HelpdeskPhone2", ""); } }

            /// <summary>
            /// PINs are stored as typed instead of as salted hashes.
            /// </summary>
            public static bool IsOpenPIN { get { return Tools.ReadBooleanAppSettings("IsOpenPIN", false); } }

            public static bool KnowledgeBaseEnabled { get { return Tools.ReadBooleanAppSettings("KnowledgeBaseEnabled", true); } }

            public static bool PINEnabled { get { return Tools.ReadBooleanAppSettings("PINEnabled", true); } }

            /// <summary>
            /// The profile property that holds the users' phone-carrier data.
            /// </summary>
            public static string PhoneCarrierField { get { return Tools.ReadAppSettings("PhoneCarrierField", "AuxID10"); } }
        }

        public static class Workflow
        {
            /// <summary>
            /// The sign-ins kept in a user's access history: 0 none, negative all.
            /// </summary>
            public static int AccessHistoryMaxCount { get { return Tools.ReadIntAppSettings("AccessHistoryMaxCount", 10); } }

            public static MFAEnums.AllowFallBack AllowFallBack { get { return ReadEnum("AllowFallBack", MFAEnums.AllowFallBack.NoFallBack); } }

            /// <summary>
            /// Certificates and browser tokens a user may hold; negative for no limit.
            /// </summary>
            public static int CertCountAllowed { get { return Tools.ReadIntAppSettings("CertCountAllowed", -1); } }

            public static int MobileCountAllowed { get { return Tools.ReadIntAppSettings("MobileCountAllowed", -1); } }

            /// <summary>
            /// Lifetime of a browser's persistent token, in hours.
            /// </summary>
            public static double CookieTokenWindowHours { get { return Tools.ReadIntAppSettings("CookieTokenWindowHours", 720); } }

            public static bool ForceCallBack { get { return Tools.ReadBooleanAppSettings("ForceCallBack", false); } }

            public static MFAEnums.GUIMode GUIMode { get { return ReadEnum("GUIMode", MFAEnums.GUIMode.STANDARD_MODE); } }

            public static bool MatchCertLengthToPasswordExpiration { get { return Tools.ReadBooleanAppSettings("MatchCertLengthToPasswordExpiration", false); } }

            public static MFAEnums.ProductType ProductType { get { return ReadEnum("ProductType", MFAEnums.ProductType.MFA); } }
        }
    }
}

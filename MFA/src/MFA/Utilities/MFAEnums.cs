namespace MFA.Utilities
{
    /// <summary>
    /// The enumerations of the MFA sign-in. Where the files spell one value in two ways, the enum
    /// gives the value both names.
    /// </summary>
    public class MFAEnums
    {
        /// <summary>
        /// What the appliance falls back to when the browser's second factor is missing.
        /// </summary>
        public enum AllowFallBack
        {
            NoFallBack,
            RequireManualFallBack,
            SecondFactorCookie,
            SecondFactorZombieCookie,
            SecondFactorFingerPrint,
            Cookie_to_Java,
            MobileCookie_to_Java,
            Fingerprint_to_Java,
            ALLOW_NON_AUTHENTICATED_ENROLLMENT,
            ALLOW_PERSISTENT_COOKIE,
            ALLOW_SESSIONTOKEN_COOKIE,
            ALLOW_FINGERPRINT_ENROLLMENT
        }

        /// <summary>
        /// The kind of token that registers a browser or device (StateMachine.FunctionalTokens).
        /// </summary>
        public enum AllowedTokens
        {
            None,
            Others,
            All,
            PIN,
            Manual,
            HardKey,
            Seeder,
            KeyGen,
            AuthenticateAsIs,
            ANONYMOUS_ENROLLMENT,
            Universal,
            COOKIE_BROWSER,
            Cookie = COOKIE_BROWSER,
            BrowserCookie = COOKIE_BROWSER,
            UBC_Files = COOKIE_BROWSER,
            ZOMBIECOOKIE_BROWSER,
            ZombieCookie = ZOMBIECOOKIE_BROWSER,
            Zombie_Coookie = ZOMBIECOOKIE_BROWSER,
            BrowserZombieCookie = ZOMBIECOOKIE_BROWSER,
            FINGERPRINT_BROWSER,
            FingerPrint = FINGERPRINT_BROWSER,
            Finger_Print = FINGERPRINT_BROWSER,
            IOSDEVICEID,
            iOSDeviceID = IOSDEVICEID,
            X509,
            X509Browser,
            X509Cookie,
            Cookie_and_X509_Key,
            X509_Browser_First,
            X509_Browser_Only,
            X509_Files,
            X509_Key,
            X509_Native,
            X509_ALL,
            X509_Q_BROWSER,
            X509_S_QR_BROWSER,
            X509_X509REQUEST_BROWSER
        }

        public enum CertEnrollResult
        {
            Approved = 1,
            Denied = 2
        }

        public enum CertInstallResult
        {
            Success = 1,
            Failure = 2
        }

        public enum DFPDesktopMode
        {
            Standard,
            Enhanced
        }

        public enum DFPMobileMode
        {
            Standard,
            MobilePrimary
        }

        /// <summary>
        /// How the sign-in pages present the workflow (setting "GUIMode").
        /// </summary>
        public enum GUIMode
        {
            NotSpecified = 0,
            STANDARD_MODE = 2,
            Standard = STANDARD_MODE,
            MultiPage = STANDARD_MODE,
            KIOSK_MODE = 3,
            SinglePage = KIOSK_MODE,
            PIN = KIOSK_MODE,
            MOBILE_MODE = 4,
            SingleDropDown = MOBILE_MODE,
            Default = MOBILE_MODE,
            MOBILE_CLIENT_KIOSK_MODE = 5,
            PIN_Certificate = 7,
            CERTIFICATE = 8,
            Certificate = CERTIFICATE,
            CERTIFICATE_COOKIE = 9,
            CERTIFICATE_ENROLLMENT = 10,
            CERTIFICATE_ENROLLONLY = 11,
            CERTIFICATE_SSO = 12,
            CERTIFICATE_STRONGONLY = 13,
            FingerPrint = 14,
            HTML = 15,
            Reset = 16,
            NON = 17,
            NOPROMPT = 18,
            PASSTHRU = 19,
            ENTERPRISE_WAAD = 20,
            WebServices = 21,
            FormAdapter = 22,
            SingleSignOn = 26,
            SequentialAuth = 27,
            Validate = 28,
            RegisterMobile = 29,
            ManageKeysFiles = 30,
            EnrollForm2 = 31,
            EnrollForm3 = 32,
            EnrollForm4 = 33,
            EnrollmentError = 34,
            ChangePassword_Success = 35,
            Success = 36,
            OTPManager_AsyncEmail = 37,
            OTPManager_Provision = 38,
            OTPManager_Reorder = 39
        }

        public enum ProductType
        {
            MFA,
            IDP,
            NorsaNo,
            TwoStep,
            Transaction,
            Delete,
            EXTERNAL,
            MFA_Plus_Mobile
        }

        public enum RegistrationEmailType
        {
            Disabled,
            Enabled,
            Required
        }

        public enum RegistrationPhoneType
        {
            Disabled,
            Enabled,
            Required
        }

        /// <summary>
        /// The ids of the sign-in states.
        /// </summary>
        public enum UserState
        {
            NONE,
            STATE_INIT,
            STATE_INCORRECT_USER,
            STATE_INCORRECT_USER_PASSWORD,
            STATE_INCORRECT_USER_GRP,
            STATE_INCORRECT_USER_DISABLED,
            STATE_INCORRECT_USER_LOCKED,
            STATE_INCORRECT_USER_DATAERR,
            UserPasswordExpire,
            Incorrect_ChangePassword,
            Init_Password,
            Incorrect_Init_Password,
            Kiosk_Check_Password,
            Incorrect_Kiosk_Check_Password,
            Cookie_Check_Password,
            Incorrect_Cookie_Check_Password,
            X509_Check_Password,
            Incorrect_X509_Check_Password,
            Standard_Check_Password,
            Incorrect_Standard_Check_Password,
            ZombieCookie_Check_Password,
            Incorrect_ZombieCookie_Check_Password,
            FingerPrint_Check_Password,
            Incorrect_FingerPrint_Check_Password,
            Register_User,
            BROWSER_ENROLLMENT_CHECK,
            BROWSER_NOT_REGISTERED,
            Browser_SecondFactor_Check,
            BROWSER_SECONDFACTOR_IOSDEVICE_CHECK,
            BROWSER_SECONDFACTOR_MANUALLOAD_CHECK,
            Browser_SecondFactorActiveX_No_Cookie_Check,
            Browser_SecondFactorActiveX_Yes_Cookie_Check,
            Browser_SecondFactorKeyGen_Check,
            Browser_SecondFactorX509FallBack_Check,
            MFC_Browser_Second_Factor_Cookie_Check,
            MFC_Browser_Second_Factor_FingerPrint_Check,
            MFC_Browser_Second_Factor_ZombieCookie_Check,
            MFC_Second_Factor_Fail,
            Browser_RegistrationMethod_OTP,
            Incorrect_Browser_RegistrationMethod_OTP,
            Browser_RegistrationMethod_PIN,
            Incorrect_Browser_RegistrationMethod_PIN,
            Browser_RegistrationMethod_KBA,
            Incorrect_Browser_RegistrationMethod_KBA,
            Browser_RegistrationMethod_AcceptDeny_LoginRequest,
            Expired_Browser_RegistrationMethod_AcceptDeny_LoginRequest,
            Failed_Browser_RegistrationMethod_AcceptDeny_LoginRequest,
            Install_ActiveX_Component,
            Install_ActiveX_Component_2,
            Register_Cookie_Browser,
            Register_FingerPrint_Browser,
            Register_UBC_Browser,
            Register_iOSDeviceID_DB,
            Register_X509_Browser_Start,
            Register_X509_Browser_Request,
            Register_X509_Browser_Request_ManualLoad,
            Register_X509_Browser_Install,
            Register_X509_Browser_Install_Keygen,
            Register_X509_Browser_Install_ManualLoad,
            SecurityViolation,
            SecurityViolation_X509,
            SecurityViolation_X509_Continue,
            SecurityViolation_ExceededMaxUserAttempts,
            SecurityViolation_ExceededMaxUserPasswordAttempts,
            SecurityViolation_ExceededMaxPasswordAttempts,
            SecurityViolation_ExceededMaxChangePasswordAttempts,
            SecurityViolation_ExceededMaxOTPAttempts,
            SecurityViolation_ExceededMaxPINAttempts,
            SecurityViolation_ExceededMaxKBAAttempts,
            Redirect,
            Success,
            Failure
        }

        /// <summary>
        /// Results a browser component reports for a certificate check (ResultArgs.Result).
        /// </summary>
        public enum VerifyCertStatus
        {
            Success = 0,
            NoCert = 1,
            CertExpired = 2,
            CertRevoked = 3,
            CertRevokedCheckFailure = 4,
            CertRevokedTest = 5,
            CertChainNotVerified = 6,
            CertTrustFailure = 7,
            CertDisabled = 8,
            LogMsg = 9,
            UnknownError = 10
        }
    }

    /// <summary>
    /// Event ids of the sign-in log.
    /// </summary>
    public enum MFAELogCategory
    {
        Exception = 21001,
        Auth_Start = 21000,
        Auth_UserVerificationComplete = 21010,
        Auth_IncorrectUser = 21020,
        Auth_PasswordOnlyVerificationFailed = 21025,
        Auth_IncorrectGroup = 21030,
        Auth_ADDisabled = 21040,
        Auth_ADLocked = 21050,
        Auth_DataError = 21055,
        UserPasswordExpired = 21060
    }

    /// <summary>
    /// Event ids of the browser second-factor checks.
    /// </summary>
    public enum MFAExtendedLoggingMessage
    {
        MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK = 23200,
        MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK_EXISTS = 23210,
        MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK_SUCCESS = 23220,
        MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK_DECRYPT_ERROR = 23230,
        MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK_ERROR = 23201,
        MFC_BROWSER_SECOND_FACTOR_FINGERPRINT_CHECK_SUCCESS = 23320,
        MFC_BROWSER_SECOND_FACTOR_FINGERPRINT_CHECK_ON_KIOSK_PERMODE = 23330,
        MFC_BROWSER_SECOND_FACTOR_FINGERPRINT_CHECK_RESULT_ERROR = 23340,
        MFC_BROWSER_SECOND_FACTOR_FINGERPRINT_CHECK_ERROR = 23301,
        MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_SUCCESS = 23420,
        MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_ON_KIOSK_PERMODE = 23430,
        MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_FAIL_NO_COOKIE = 23440,
        MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_FAIL_TOKEN_REMOVED = 23450,
        MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_RESULT_ERROR = 23460,
        MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_ERROR = 23401
    }

    public class MFAExt
    {
        /// <summary>
        /// Message ids of SecurityViolation_X509.
        /// </summary>
        public enum MSG_STATUS
        {
            MSG_CERT_NOT_FOUND_BLOCKED = 101,
            MSG_CERT_NOT_FOUND_BLOCKED_MAXDEVICE = 102,
            MSG_CERT_REVOKED_BLOCKED = 103
        }
    }

    /// <summary>
    /// Message ids of the certificate sign-in errors.
    /// </summary>
    public enum Errors
    {
        UV_ERR_INVALID_USER = 201,
        UV_ERR_INVALID_USER_X509 = 202,
        UV_ERR_INVALID_USERNAME_PASSWORD_X509 = 203,
        UV_ERR_INVALID_CERT = 204,
        UV_ERR_EXCESS_INVALID_CERT = 205,
        UV_ERR_EXPIRED_CERT = 206,
        UV_ERR_ISSUED_CERT = 207,
        UV_ERR_RETIRED_CERT = 208,
        UV_ERR_JAVA_NOT_SUPPORTED = 209
    }

    /// <summary>
    /// Results the certificate loader reports (ResultArgs.Result).
    /// </summary>
    public static class CertVerifyConstants
    {
        public const int OKAY = 0;
        public const int NONE = 1;
        public const int INVALID_BROWSER_X509 = 2;
        public const int JAVAAPPLET_NOTINSTALLED = 3;
        public const int CERTIFICATE_ISSUED = 4;
        public const int CERTIFICATE_APPROACHING_LOCKED_OPEN = 5;
        public const int EXPIRED = 6;
        public const int CERTIFICATE_RETIRED = 7;
        public const int LDAPAUTH_FAIL = 8;
    }
}

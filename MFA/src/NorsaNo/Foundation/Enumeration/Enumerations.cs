namespace NorsaNo.Foundation.Enumeration
{
    /// <summary>
    /// The directory status of a user, returned as int by ContextUser.GetUser: 1 found, -1 not
    /// found, -2 not in the configured groups, -3 profile data error, -4 disabled, -5 locked,
    /// -6 password expired.
    /// </summary>
    public enum ContextUserStatus
    {
        OK = 1,
        Undefined = -1,
        InvalidGroup = -2,
        Profile = -3,
        Disabled = -4,
        Locked = -5,
        PasswordExpired = -6
    }

    /// <summary>
    /// Second-factor registration methods; a user may have several (flags).
    /// </summary>
    [System.Flags]
    public enum RegistrationMethod
    {
        None = 0,
        eMAIL_OTP = 1,
        fONE_OTP = 2,
        VOICE = 4,
        KBA = 8,
        PIN = 16,
        OOBHELP = 32,
        OATH = 64,
        PUSH_NOTIFICATION = 128,
        PUSH_NOTIFICATION_ACCEPTDENY = 256,
        VIPCREDENTIAL = 512,
        OTPAll = eMAIL_OTP | fONE_OTP | VOICE | KBA | PIN | OOBHELP | OATH | PUSH_NOTIFICATION | PUSH_NOTIFICATION_ACCEPTDENY | VIPCREDENTIAL
    }

    public enum FPCompResult
    {
        NoMatch,
        Match,
        PartialMatch,
        PartialMatchId
    }

    /// <summary>
    /// The outcome of a one-time-password check. Verfied is the spelling one caller uses for
    /// Success.
    /// </summary>
    public enum VerifiedOTPStatus
    {
        Undefined,
        Success,
        Verfied = Success,
        Failed
    }

    public enum AcceptRequestRequstStatus
    {
        Waiting,
        Accepted,
        Declined,
        Failed,
        TimedOut
    }

    /// <summary>
    /// The decision of the analyze engine for a sign-in.
    /// </summary>
    public enum ContextUserFinalState
    {
        None,
        Authenticated,
        Hardstopping,
        Redirecting,
        SiteUserProvides,
        Install_Permanent_Browser,
        WLE_WEB_UPDATEFOUNDBUTFAILOTP,
        WLE_WEB_DASBOARD
    }

    public enum PushNotificationDeviceType
    {
        Android,
        iOS
    }
}

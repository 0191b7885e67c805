/*
 * The contract through which the sign-in states reach their user: loading it by id, checking its
 * password and second factors, counting multi-factor attempts, and updating parts of its profile.
 * Read-only members are filled by the implementation, and the settable ones are changed by the
 * states.
 */
using System;
using System.Collections.Generic;
using NorsaNo.Foundation.Enumeration;
using NorsaNo.Foundation.Interface;

namespace MFA.WebControls.Interfaces
{
    /// <summary>
    /// The user of a sign-in, as the states of the sign-in see it (ContextUser).
    /// </summary>
    public interface IContextUser
    {
        string UserID { get; }
        string UserKey { get; }
        string Password { set; }
        string Language { get; }
        string iOSDevices { get; set; }
        bool MFARegistered { get; }
        bool HasPersistentToken { get; set; }
        bool PersistentTokenExpired { get; set; }
        bool HasExpiredCertificate { get; set; }
        short MobileCount { get; set; }
        short CertCount { get; }
        DateTime MobileResetDate { get; }
        ContextUserStatus Status { get; }
        RegistrationMethod CurrentRegistrationMethod { get; }
        /// <summary>
        /// Holds an analysis result such as HardStopState, RedirectState or TwoFactorState, and its
        /// IsFinal tells whether the sign-in ends with it.
        /// </summary>
        IAEState FinalState { get; set; }
        IFingerprint CurrentFingerprint { get; }
        ISecondFactorRequestInfo SecondFactorRequestInfo { get; }
        List<IAccessHistory> AccessHistories { get; }

        int GetUser(string userId, bool loadProfile, bool runAnalyzeEngine);
        bool ValidateUser(string pwd);
        int PasswordExpired();
        int DaysUntilPasswordExpiration();
        string ChangePassword(string oldPass, string newPass);
        bool VerifyKBA(string[] answers);
        bool VerifyPIN(string pin, bool openPIN);
        VerifiedOTPStatus VerifyOneTimePassword(string password, bool loopThroughOATHTokens);
        void AddMultiFactorAttempt(string authType);
        int GetMultiFactorAttemptCount();
        void ClearMultiFactorAttempts();
        /// <summary>
        /// These take no arguments, so each one works from values already held on this user, such
        /// as MobileCount or AccessHistories.
        /// </summary>
        void SetProfileMobileCount();
        void SetProfileAccessHistories();
        void SetProfileFingerprints();
        void SetProfileiOSDevices();
    }
}

/*
 * Loads a membership account and its stored profile into one per-request user object, and derives
 * a login status from the account comment, the group list and the password age. It also exposes
 * second-factor checks for PINs, knowledge answers, one-time passwords and device fingerprints,
 * plus the writes that save changes back. GetUserBase drives loading: it fetches the
 * MembershipUser, has GetProfileProperties fill the fields and the token, fingerprint and history
 * collections keyed by UserKey, and can run the analyze engine and keep its state in session.
 * Profile reads and writes swap HttpContext.Current.User for a principal named after _userID so
 * the profile system resolves that account, then restore the previous user. Collections changed in
 * memory stay unsaved until the matching SetProfile method runs, and the save methods expect a
 * live HttpContext.
 */
namespace MFA.WebControls {
    using global::NorsaNo.Foundation;
    using global::NorsaNo.Foundation.Enumeration;
    using global::NorsaNo.Foundation.Interface;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Web;
    using System.Web.Security;
    using Net.NorsaNo.Crypto;
    using Net.NorsaNo.Transaction;

    /// <summary>
    /// Serializable, so every field it holds goes through binary serialization with it. Most state
    /// comes from GetUserBase and GetProfileProperties. Fields left at their constructor defaults
    /// describe a user whose profile was never loaded.
    /// </summary>
    [Serializable]
    public class ContextUser : Interfaces.IContextUser {

        #region Constructors

        /// <summary>
        /// Starts every string field as empty rather than null, so comparisons such as VerifyKBA's
        /// ToUpper calls and GetCustomToken's Replace calls work before any profile loads. The
        /// phone fields and several selection fields are not initialised here and stay null until
        /// the profile or RegisterUser sets them.
        /// </summary>
        public ContextUser() {
            _principal = null;
            _userID = "";
            _auxID1 = "";
            _auxID2 = "";
            _auxID3 = "";
            _auxID4 = "";
            _auxID5 = "";
            _auxID6 = "";
            _auxID7 = "";
            _auxID8 = "";
            _auxID9 = "";
            _auxID10 = "";
            _firstName = "";
            _lastName = "";
            _email1 = "";
            _email2 = "";
            _email3 = "";
            _email4 = "";
            _selectedEmail = "";
            _numberProfiles = "";
            _kbq1 = "";
            _kbq2 = "";
            _kbq3 = "";
            _kba1 = "";
            _kba2 = "";
            _kba3 = "";
            _imageURL = "";
            _password = "";
            _pinHash = "";
            _currentRegistrationMethod = RegistrationMethod.None;
            _registrationMethods = RegistrationMethod.OTPAll;
            _isBrowserRegistered = false;
            // The reset and sync dates start ten years in the past. GetProfileProperties falls
            // back to the same kind of value when a stored date fails to parse.
            _certResetDate = DateTime.Now.AddYears(-10);
            _mobileResetDate = DateTime.Now.AddYears(-10);
            _extSyncPwdDate = DateTime.Now.AddYears(-10);
            _certCount = 0;
            _mobileCount = 0;
            _certSerialNumber = "";
            _certExpiration = "";
            _iOSDevices = "";
            _hasExpiredCertificate = false;
            // Empty arrays rather than null keep InProfileGroup's BinarySearch and the string.Join
            // calls in GetCustomToken working for users whose group list never loaded.
            _groups = new string[0];
            _fullgroups = new string[0];
            _membershipUser = null;
            _status = ContextUserStatus.Undefined;
            // Records the current request's user agent and client address when there is a request.
            // GetProfileProperties later replaces this list with the stored history and appends a
            // fresh entry, so this one only survives when no profile is loaded.
            AccessHistories = new List<IAccessHistory>();
            if ((HttpContext.Current != null) && (HttpContext.Current.Request != null)) {
                AddAccessHistory(HttpContext.Current.Request.UserAgent, MFA.Utilities.Tools.GetClientHostAddress(), "");
            }
            _behaveBioProfile = null;
            _multiFactorAttempts = null;
        }

        /// <summary>
        /// Chains to the default constructor first so every default is in place before GetUserBase
        /// overwrites fields. The resulting status is not returned and must be read through Status.
        /// </summary>
        public ContextUser(string userId, bool loadProfile = true, bool runAnalyzeEngine = false)
            : this() {

            GetUserBase(userId, loadProfile, runAnalyzeEngine);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Checks the password against _userID, so GetUserBase must have set the user first. Only
        /// on success is the trimmed password kept in _password, where GetCustomToken can
        /// substitute it for {Password}.
        /// </summary>
        public bool ValidateUser(string pwd) {
            if (Membership.ValidateUser(_userID, pwd)) {
                _password = pwd.Trim();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Public wrapper that returns the ContextUserStatus from GetUserBase as its integer value.
        /// </summary>
        public int GetUser(string userId, bool loadProfile = true, bool runAnalyzeEngine = false) {
            return (int)this.GetUserBase(userId, loadProfile, runAnalyzeEngine);
        }

        /// <summary>
        /// Looks the account up by id, then uses the same rules as PasswordExpiredBase. Any failure
        /// in the lookup gives -1, the same value as "no expiry pending".
        /// </summary>
        public static int PasswordExpired(string userId) {
            int daysUntilPasswordExpiration = -1;
            try {
                MembershipUser mu = Membership.GetUser(userId);
                return PasswordExpiredBase(mu);
            } catch { }
            return daysUntilPasswordExpiration;
        }

        /// <summary>
        /// Uses the MembershipUser cached by GetUserBase. If none was loaded, the null user makes
        /// PasswordExpiredBase return -1.
        /// </summary>
        public int PasswordExpired() {
            return PasswordExpiredBase(_membershipUser);
        }

        /// <summary>
        /// Returns -1 when no expiry is pending, 0 when the password has expired, or the whole days
        /// left once inside the warning window. Example: PasswordExpireDays 90, PasswordWarnDays
        /// 10, and a password changed exactly 85 days ago. The warning starts at day 80 and expiry
        /// is at day 90, so "now" is past the warning and before expiry. The difference is just
        /// under 5 days, and TimeSpan.Days truncates it to 4. Any exception, including a null user,
        /// is swallowed and gives -1.
        /// </summary>
        public static int PasswordExpiredBase(MembershipUser user) {
            int daysUntilPasswordExpiration = -1;
            try {
                // An explicit "never expires" comment wins over every other rule.
                if ((user.Comment != null) && user.Comment.Equals("PASSWORD_NEVER_EXPIRES")) {
                    daysUntilPasswordExpiration = -1;
                } else {
                    // An explicit expired comment counts as expired. So does a missing comment
                    // together with a change date earlier than 1900, which is how an unset date
                    // looks.
                    if ((user.Comment != null && user.Comment.Equals("PASSWORD_EXPIRED")) || (user.Comment == null && user.LastPasswordChangedDate < Convert.ToDateTime("1/1/1900"))) {
                        daysUntilPasswordExpiration = 0;
                    } else {
                        double pwdExpireDays = 0;
                        double pwdWarnDays = 0;
                        double.TryParse(MFA.Utilities.Tools.ReadAppSettings("PasswordExpireDays", "0"), out pwdExpireDays);
                        double.TryParse(MFA.Utilities.Tools.ReadAppSettings("PasswordWarnDays", "0"), out pwdWarnDays);
                        // Both settings must parse to positive numbers. A missing, zero or
                        // unparsable value turns the age check off, and the method returns -1.
                        if ((pwdExpireDays > 0) && (pwdWarnDays > 0)) {

                            DateTime pwdExpire = user.LastPasswordChangedDate.AddDays(pwdExpireDays);
                            DateTime pwdWarn = user.LastPasswordChangedDate.AddDays(pwdExpireDays - pwdWarnDays);
                            DateTime now = DateTime.Now;
                            TimeSpan difference = pwdExpire.Subtract(now);

                            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.PasswordExpire: " + user.LastPasswordChangedDate.ToString() + ", " + pwdExpire + ", " + pwdWarn, MFA.Utilities.Logging.LOGDEBUG);

                            // Before the warning date the result stays -1, so callers see no
                            // countdown until the last PasswordWarnDays days.
                            if (now > pwdWarn) {
                                if (now >= pwdExpire) {
                                    daysUntilPasswordExpiration = 0;
                                } else {
                                    daysUntilPasswordExpiration = difference.Days;
                                }
                            }
                        }
                    }
                }
            } catch { }
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.PasswordExpire: result " + daysUntilPasswordExpiration, MFA.Utilities.Logging.LOGDEBUG);
            return daysUntilPasswordExpiration;
        }

        /// <summary>
        /// Instance form that works on the MembershipUser cached by GetUserBase.
        /// </summary>
        public int DaysUntilPasswordExpiration() {
            return DaysUntilPasswordExpirationBase(_membershipUser);
        }

        /// <summary>
        /// Same comment and date rules as PasswordExpiredBase, but without a warning window:
        /// whenever PasswordExpireDays is positive it returns the remaining whole days. Example:
        /// 90-day expiry, changed 30 days ago, gives just under 60 days, which truncates to 59.
        /// </summary>
        public static int DaysUntilPasswordExpirationBase(MembershipUser user) {
            int daysUntilPasswordExpiration = -1;
            try {
                if ((user.Comment != null) && user.Comment.Equals("PASSWORD_NEVER_EXPIRES")) {
                    daysUntilPasswordExpiration = -1;
                } else {
                    if ((user.Comment != null && user.Comment.Equals("PASSWORD_EXPIRED")) || (user.Comment == null && user.LastPasswordChangedDate < Convert.ToDateTime("1/1/1900"))) {
                        daysUntilPasswordExpiration = 0;
                    } else {
                        double pwdExpireDays = 0;
                        double.TryParse(MFA.Utilities.Tools.ReadAppSettings("PasswordExpireDays", "0"), out pwdExpireDays);
                        // Only PasswordExpireDays is consulted here. PasswordWarnDays has no
                        // effect on this method.
                        if (pwdExpireDays > 0) {

                            DateTime pwdExpire = user.LastPasswordChangedDate.AddDays(pwdExpireDays);

                            DateTime now = DateTime.Now;
                            TimeSpan difference = pwdExpire.Subtract(now);

                            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.DaysUntilPasswordExpirationBase: " + user.LastPasswordChangedDate.ToString() + ", " + pwdExpire, MFA.Utilities.Logging.LOGDEBUG);

                            if (now >= pwdExpire) {
                                daysUntilPasswordExpiration = 0;
                            } else {
                                daysUntilPasswordExpiration = difference.Days;
                            }
                        }
                    }
                }
            } catch { }
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.DaysUntilPasswordExpirationBase: result " + daysUntilPasswordExpiration, MFA.Utilities.Logging.LOGDEBUG);
            return daysUntilPasswordExpiration;
        }

        /// <summary>
        /// Returns an empty string on success and a localized message otherwise. Only success
        /// updates _password.
        /// </summary>
        public string ResetPassword(string userId, string newPwd) {
            var sResult = String.Empty;
            try {
                var mu = Membership.GetUser(userId);
                // The provider's returned string is parsed as a boolean. Anything other than
                // "True" or "False" throws a FormatException, and the catch turns it into the
                // second, administrator message. An unknown userId fails the same way through the
                // null MembershipUser.
                if (bool.Parse(mu.ResetPassword(newPwd))) {
                    _password = newPwd;
                } else {
                    sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_resetpwd1", "Unable to reset your password.");
                }
            } catch {
                sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_resetpwd2", "Your password cannot be reset at this time, please notify an administrator.");
            }
            return sResult;
        }

        /// <summary>
        /// Same flow as the overload above, but acts on the MembershipUser cached by GetUserBase.
        /// </summary>
        public string ResetPassword(string newPwd) {
            var sResult = String.Empty;
            try {
                if (bool.Parse(_membershipUser.ResetPassword(newPwd))) {
                    _password = newPwd;
                } else {
                    sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_resetpwd1", "Unable to reset your password.");
                }
            } catch {
                sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_resetpwd2", "Your password cannot be reset at this time, please notify an administrator.");
            }
            return sResult;
        }

        /// <summary>
        /// Returns an empty string on success, or a localized reason. An unknown userId leads to a
        /// null reference that the final catch maps to the generic "cannot be changed" message.
        /// </summary>
        public string ChangePassword(string userId, string oldPass, string newPass) {
            var sResult = String.Empty;
            try {
                var mu = Membership.GetUser(userId);
                // A false result from the provider does not say why. The old password is
                // re-validated below so the user sees either "locked out", "cannot be changed" or
                // "wrong original password".
                if (mu.ChangePassword(oldPass, newPass)) {
                    _password = newPass;
                } else {
                    // When the old password is still valid, it is kept in _password so this object
                    // keeps the credential that works.
                    if (Membership.ValidateUser(userId, oldPass)) {
                        _password = oldPass;
                        if (mu.IsLockedOut) {
                            sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd1", "Your account is locked out, please notify an administrator.");
                        } else {
                            sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd2", "Your password cannot be changed at this time, please notify an administrator.");
                        }
                    } else {
                        sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd3", "Unable to validate your original password.");
                    }
                }
            } catch (ApplicationException ex) {
                // The provider signals reasons through ApplicationException messages. Only the
                // substrings "InvalidNewPassword" and "InvalidOriginalPassword" are mapped to
                // specific messages, and every other message gets the generic one.
                if (ex.Message.Contains("InvalidNewPassword"))
                    sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd4", "Your new password does not meet the password requirements.");
                else if (ex.Message.Contains("InvalidOriginalPassword"))
                    sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd3", "Unable to validate your original password.");
                else
                    sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd2", "Your password cannot be changed at this time, please notify an administrator.");
            } catch {
                sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd2", "Your password cannot be changed at this time, please notify an administrator.");
            }
            return sResult;
        }

        /// <summary>
        /// Instance form that uses the cached MembershipUser and stores the new password trimmed.
        /// On a false result it calls ValidateUser, which also stores the trimmed old password when
        /// it is still valid.
        /// </summary>
        public string ChangePassword(string oldPass, string newPass) {
            var sResult = String.Empty;
            try {
                if (_membershipUser.ChangePassword(oldPass, newPass)) {
                    _password = newPass.Trim();
                } else {
                    if (this.ValidateUser(oldPass)) {
                        if (_membershipUser.IsLockedOut) {
                            sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd1", "Your account is locked out, please notify an administrator.");
                        } else {
                            sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd2", "Your password cannot be changed at this time, please notify an administrator.");
                        }
                    } else {
                        sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd3", "Unable to validate your original password.");
                    }
                }
            } catch (ApplicationException ex) {
                if (ex.Message.Contains("InvalidNewPassword"))
                    sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd4", "Your new password does not meet the password requirements.");
                else if (ex.Message.Contains("InvalidOriginalPassword"))
                    sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd3", "Unable to validate your original password.");
                else
                    sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd2", "Your password cannot be changed at this time, please notify an administrator.");
            } catch {
                sResult = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_changepwd2", "Your password cannot be changed at this time, please notify an administrator.");
            }
            return sResult;
        }

        /// <summary>
        /// Returns false when GetUserBase found no account, instead of throwing.
        /// </summary>
        public bool UnlockUser() {
            if (_membershipUser != null) {
                return _membershipUser.UnlockUser();
            } else {
                return false;
            }
        }

        /// <summary>
        /// Locking only works when the active membership provider is the BaseMembershipProvider
        /// type. With any other provider nothing happens and false is returned.
        /// </summary>
        public bool LockUser() {
            var bResult = false;
            if (Membership.Provider is global::NorsaNo.Providers.BaseMembershipProvider) {
                if (((global::NorsaNo.Providers.BaseMembershipProvider)Membership.Provider).LockUser(_userID)) {
                    bResult = true;
                    // A successful lock resets the multi-factor attempt log, so throttling starts
                    // again from zero once the account is unlocked.
                    this.ClearMultiFactorAttempts();
                    if (MFA.Utilities.Tools.ReadBooleanAppSettings("LockUserSendEmail", false)) {
                        string subject = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_lockusersubject", "Account Locked");
                        string message = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_lockusermessage", "Your account, {0}, has been locked due to excessive failed login attempts.");
                        string machineDisplayName = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_lockuserdisplayname", "Administrator");
                        message = message.Replace("{0}", _userID);
                        string sender = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "contextuser_lockusersender", "noreply@mail.example");

                        List<String> recipients = new List<string>();
                        // LockUserEmailList is comma-separated. The tokens email1 to email4, in
                        // any letter case, pick the user's own addresses, and any other token is
                        // used as a literal recipient. Example: "email2, help@host" yields the
                        // user's _email2 and "help@host". The second entry keeps its leading
                        // space, because only empty entries are removed.
                        foreach (string s in MFA.Utilities.Tools.ReadAppSettings("LockUserEmailList", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                            switch (s.ToLower()) {
                                case "email1": {
                                        recipients.Add(_email1);
                                        break;
                                    }
                                case "email2": {
                                        recipients.Add(_email2);
                                        break;
                                    }
                                case "email3": {
                                        recipients.Add(_email3);
                                        break;
                                    }
                                case "email4": {
                                        recipients.Add(_email4);
                                        break;
                                    }
                                default: {
                                        recipients.Add(s);
                                        break;
                                    }
                            }
                        }

                        if (recipients.Count > 0) {
                            MFA.Utilities.Tools.SendEmail(recipients, sender, subject, message, true, machineDisplayName);
                        }
                    }
                    // Reloads the account so Comment, IsLockedOut and the status-related
                    // properties reflect the lock just applied.
                    _membershipUser = Membership.GetUser(_userID);
                }
            }
            return bResult;
        }

        /// <summary>
        /// Only works with the BaseMembershipProvider. With any other provider the method returns
        /// false and sets no expiration.
        /// </summary>
        public bool AccountExpires(DateTime expiration) {
            var bResult = false;
            if (Membership.Provider is global::NorsaNo.Providers.BaseMembershipProvider) {
                if (((global::NorsaNo.Providers.BaseMembershipProvider)Membership.Provider).AccountExpires(_userID, expiration)) {
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Adds the loaded user to the group through the BaseMembershipProvider. The in-memory
        /// _groups array is not refreshed here.
        /// </summary>
        public bool AddUserToGroup(string groupName) {
            bool bResult = false;
            if (Membership.Provider is global::NorsaNo.Providers.BaseMembershipProvider) {
                if (((global::NorsaNo.Providers.BaseMembershipProvider)Membership.Provider).AddUserToGroup(_userID, groupName)) {
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Resets _status to Undefined, then sets it to OK only if the account exists. _userID is
        /// assigned only in that case, so a failed lookup leaves the previous id in place. The
        /// account comment gives the first status, and profile checks can then overwrite it.
        /// </summary>
        private ContextUserStatus GetUserBase(string userId, bool loadProfile = true, bool runAnalyzeEngine = false) {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.GetUser: " + userId, MFA.Utilities.Logging.LOGDEBUG, debugStackDepth: 2);

            // Tags the current authentication transaction with the requested id before the lookup,
            // so even unknown ids are recorded.
            TransactionManager.UpdateAuthTransactionUserId(userId);

            _status = ContextUserStatus.Undefined;
            _membershipUser = Membership.GetUser(userId);
            if (_membershipUser != null) {
                _status = ContextUserStatus.OK;
                _userID = userId;

                // Comment values not listed here leave the status at OK.
                switch (_membershipUser.Comment) {
                    // MembershipUser based statuses

                    case "INVALID_GROUP": {
                            _status = ContextUserStatus.InvalidGroup;
                            break;
                        }
                    case "ACCOUNTDISABLE": {
                            _status = ContextUserStatus.Disabled;
                            break;
                        }
                    case "LOCKOUT": {
                            _status = ContextUserStatus.Locked;
                            break;
                        }
                    case "PASSWORD_EXPIRED": {
                            _status = ContextUserStatus.PasswordExpired;
                            break;
                        }
                    default: {
                            break;
                        }
                }

                if (loadProfile) {
                    bool profileLoaded = false;
                    try {
                        GetProfileProperties();
                        profileLoaded = true;
                    } catch (Exception ex) {
                        MFA.Utilities.Logging.LogMsg("ContextUser.GetUser: GetProfileProperties() exception:" + ex.Message, MFA.Utilities.Logging.LOGERROR, (int)MFA.Utilities.Logging.LogVerbosity.Basic, 1);
                        MFA.Utilities.Logging.LogMsg("ContextUser.GetUser: GetProfileProperties() exception:" + ex.Message, MFA.Utilities.Logging.LOGDEBUG, (int)MFA.Utilities.Logging.LogVerbosity.Basic, 1);
                        // A profile load failure marks the status as Profile and skips the group
                        // and password checks below.
                        _status = ContextUserStatus.Profile;
                    }

                    // Profile-based statuses override comment-based ones only when they fail. If
                    // the user is in the group and the password has not expired, a status such as
                    // Locked from the comment stays. An empty UserGroups setting passes the group
                    // check.
                    if (profileLoaded) {
                        // profile based statuses
                        if (!this.InProfileGroup(MFA.Utilities.Tools.ReadAppSettings("UserGroups", ""))) {
                            _status = ContextUserStatus.InvalidGroup;
                        } else {
                            // PasswordExpired returns 0 for expired and a positive count inside
                            // the warning window. The count is only logged, so the status stays
                            // unchanged.
                            var daysUntilPasswordExpiration = this.PasswordExpired();
                            if (daysUntilPasswordExpiration == 0) {
                                _status = ContextUserStatus.PasswordExpired;
                            } else if (daysUntilPasswordExpiration > 0) {
                                MFA.Utilities.Logging.LogMsg("ContextUser.GetUser: Password Expire Warning: " + daysUntilPasswordExpiration + " day(s)", MFA.Utilities.Logging.LOGDEBUG, (int)MFA.Utilities.Logging.LogVerbosity.Basic, 1);
                            }
                        }
                    }
                }
                // The engine runs only when the caller asks for it, the engine is enabled, and no
                // final state has been reached yet. Once FinalState is final, later calls return
                // the stored status without analysing again.
                if (!runAnalyzeEngine || !global::NorsaNo.AnalyzeEngine.AnalyzeEngine.Enabled || (this.FinalState != null && this.FinalState.IsFinal)) {
                    return this.Status;
                }

                IAEState currentState = null;
                // Continues from a "NextState" kept in session by an earlier step, if there is
                // one. Otherwise the analysis starts with no prior state.
                if ((HttpContext.Current != null) && (HttpContext.Current.Session["NextState"] != null)) {
                    currentState = (IAEState)HttpContext.Current.Session["NextState"];

                } else {
                    currentState = null;
                }

                // The engine receives this whole object, so it reads whatever fields were loaded
                // above.
                this.FinalState = global::NorsaNo.AnalyzeEngine.AnalyzeEngine.Analyze(this, null, currentState);

                if (HttpContext.Current != null) {
                    // The result is copied to session under "FinalState" so later requests can
                    // read it.
                    HttpContext.Current.Session["FinalState"] = this.FinalState;
                }

                // Only a final state is written to the authentication transaction.
                if (this.FinalState.IsFinal) {
                    TransactionManager.UpdateAuthTransaction("AE.FinalState", this.FinalState.State.ToString());
                }
            }
            return _status;
        }

        /// <summary>
        /// Runs the engine with explicit parameters and no prior state. Unlike GetUserBase, the
        /// result is neither placed in session nor written to the transaction.
        /// </summary>
        public void RunAnalyzeEngine(Dictionary<string, object> parameters) {
            this.FinalState = global::NorsaNo.AnalyzeEngine.AnalyzeEngine.Analyze(this, parameters, null);
        }

        /// <summary>
        /// Without a current fingerprint the result is NoMatch with an empty results object, so the
        /// out parameter is always assigned.
        /// </summary>
        public FPCompResult VerifyFingerprint(out IFPComparisonResults compResult, Boolean isMobile = false) {
            if (this.CurrentFingerprint == null) {
                compResult = new global::NorsaNo.DFP.FPComparisonResults();
                return FPCompResult.NoMatch;
            }
            return VerifyFingerprint(this.CurrentFingerprint, out compResult, isMobile);
        }

        /// <summary>
        /// Compares fp with the stored fingerprints and classifies the result as Match,
        /// PartialMatch, PartialMatchId or NoMatch. When the result is a match or partial match, it
        /// replaces the matched stored entry with fp. Scores are compared with the environment's
        /// match and update thresholds. The replacement only changes the in-memory Fingerprints
        /// dictionary; SetProfileFingerprints is what saves it.
        /// </summary>
        public FPCompResult VerifyFingerprint(IFingerprint fp, out IFPComparisonResults compResult, Boolean isMobile) {

            var result = FPCompResult.NoMatch;
            float newThreshold;
            string compId = null, compNewThresholdId = null;

            // Compare returns the best score in compResult, with its stored id in compId. It also
            // returns a second candidate's score in newThreshold and that candidate's id in
            // compNewThresholdId.
            compResult = global::NorsaNo.DFP.FPManager.Compare(this.Fingerprints, fp, out compId, out newThreshold, out compNewThresholdId);


            var score = compResult.Score;
            float ourMatchScore = 0, ourUpdateScore = 0;

            // If both scores are negative, no candidate exists, the result stays NoMatch and
            // nothing is replaced.
            if ((score >= 0) || (newThreshold >= 0)) {
                bool allowPartialMatch = false;
                // check env flag and mobile APIs
                if (isMobile) {
                    ourMatchScore = global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.MobileMatchScore;
                    ourUpdateScore = global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.MobileUpdateScore;
                    // On mobile, the higher of the two candidate scores is used, and its id goes
                    // with it.
                    if (newThreshold > score) {
                        score = newThreshold;
                        compId = compNewThresholdId;
                    }
                    // In mobile-primary mode with cookie id matching on, a strong match against a
                    // different stored id is reported as PartialMatchId instead of Match. The
                    // desktop branch applies the same rule in Enhanced mode.
                    if ((global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.MobileMode == Utilities.MFAEnums.DFPMobileMode.MobilePrimary) &&
                        global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.MobileCookieFPIdMatch) {
                        allowPartialMatch = true;
                    }
                } else {
                    ourMatchScore = global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.MatchScore;
                    ourUpdateScore = global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.UpdateScore;
                    if ((global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.DesktopMode == Utilities.MFAEnums.DFPDesktopMode.Enhanced) &&
                        global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.DesktopCookieFPIdMatch) {
                        allowPartialMatch = true;
                    }
                }

                // When fp has the same id as the best candidate, the stored entry is replaced even
                // if the score is too low for any match.
                if (fp.ID == compId) {
                    if (score >= ourMatchScore) {
                        result = FPCompResult.Match;
                    } else if ((score >= newThreshold) && (score >= ourUpdateScore)) {
                        result = FPCompResult.PartialMatch;
                    }
                    global::NorsaNo.DFP.FPManager.ReplaceFP(this.Fingerprints, fp, compId);
                } else if (score >= ourMatchScore) {
                    // Example with assumed thresholds MatchScore 0.9 and UpdateScore 0.7 (values
                    // chosen only to trace the logic): a score of 0.95 on another id gives Match.
                    // With partial matching allowed, it gives PartialMatchId instead.
                    if (!allowPartialMatch) {
                        result = FPCompResult.Match;
                    } else {
                        result = FPCompResult.PartialMatchId;
                    }
                    global::NorsaNo.DFP.FPManager.ReplaceFP(this.Fingerprints, fp, compId);
                } else if ((score >= newThreshold) && (score >= ourUpdateScore)) {
                    // Example with assumed thresholds MatchScore 0.9 and UpdateScore 0.7: score
                    // 0.75 and second score 0.6 on another id misses Match. It meets both the
                    // second score and UpdateScore, so the best candidate is replaced and
                    // PartialMatch is returned.
                    global::NorsaNo.DFP.FPManager.ReplaceFP(this.Fingerprints, fp, compId);
                    result = FPCompResult.PartialMatch;
                } else if ((newThreshold >= score) && (newThreshold >= ourUpdateScore)) {
                    // Last chance: the second candidate's score alone reaches UpdateScore, so that
                    // candidate, not the best one, is replaced.
                    global::NorsaNo.DFP.FPManager.ReplaceFP(this.Fingerprints, fp, compNewThresholdId);
                    result = FPCompResult.PartialMatch;
                }
            }
            // The thresholds actually used are reported back, so callers can show or log them next
            // to the score.
            compResult.MatchScore = ourMatchScore;
            compResult.UpdateScore = ourUpdateScore;
            return result;
        }

        /// <summary>
        /// Needs all three answers to match, compared without regard to case. If only one pair was
        /// chosen when the profile loaded (KBACount 1), _kba2 and _kba3 keep their empty defaults,
        /// so the second and third answers must be empty strings. Fewer than three answers, or a
        /// null answer, throws inside the try, is logged, and returns false.
        /// </summary>
        public bool VerifyKBA(string[] answers) {
            try {
                // A full match resets the multi-factor attempt log.
                if (((answers[0].ToUpper() == _kba1.ToUpper()) && (answers[1].ToUpper() == _kba2.ToUpper()) && (answers[2].ToUpper() == _kba3.ToUpper()))) {
                    this.ClearMultiFactorAttempts();
                    return true;
                }
            } catch (Exception ex) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.VerifyKBA: Exception: " + ex.Message.ToString(), MFA.Utilities.Logging.LOGERROR);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the PIN matches. The result is false for an empty PIN, a mismatch, or
        /// any exception. Failed checks sleep the request thread for a growing time kept per user
        /// in the runtime cache. An empty or null PIN returns at once, with no delay and no change
        /// to the count.
        /// </summary>
        public bool VerifyPIN(string pin, bool openPIN) {
            var verified = false;
            try {
                if (!string.IsNullOrEmpty(pin)) {
                    if (openPIN) {
                        // In open mode the stored value is compared directly with the PIN, with no
                        // hashing.
                        if (this._pinHash == pin) {
                            verified = true;
                        }
                    } else {
                        if (!string.IsNullOrEmpty(this._pinHash)) {
                            // The salt is read from the tail of the stored hash, with its length
                            // taken from this instance's Salt property. Example: if Salt is 8
                            // characters, a stored value is 40 hex characters of SHA1 plus 8 salt
                            // characters. Substring(40) then recovers the salt, and CreatePINHash
                            // rebuilds the same 48-character string.
                            var salt = this._pinHash.Substring(this._pinHash.Length - Salt.Length);
                            if (this._pinHash == CreatePINHash(pin, salt)) {
                                verified = true;
                            }
                        }
                    }
                    if (verified) {
                        // With OneTimeUsePIN on, a matched PIN is blanked in the saved profile.
                        // The in-memory _pinHash keeps its old value for the rest of this object's
                        // life.
                        if (MFA.Utilities.Tools.ReadBooleanAppSettings("OneTimeUsePIN", false)) {
                            this.SetProfileProperty("pinHash","");
                        }
                        // Success removes the failure counter, so the next wrong PIN starts again
                        // at a 1-second delay.
                        if (MFA.Utilities.CacheTool.GetCachedData("AttemptCount_" + _userID) != null) {
                            HttpRuntime.Cache.Remove("AttemptCount_" + _userID);
                        }

                        this.ClearMultiFactorAttempts();
                    } else {
                        int illegalattempted = 0;
                        if (MFA.Utilities.CacheTool.GetCachedData("AttemptCount_" + _userID) != null) {
                            illegalattempted = (int)MFA.Utilities.CacheTool.GetCachedData("AttemptCount_" + _userID);
                        }
                        // The delay is 2 to the power of the stored count, in seconds. Successive
                        // failures wait 1, 2, 4, 8, 16, 32 and then 64 seconds.
                        System.Threading.Thread.Sleep(((int)(Math.Pow(2, illegalattempted))) * 1000);
                        // The stored count is capped at 6, so the wait never exceeds 64 seconds,
                        // however many failures follow.
                        if (illegalattempted + 1 > 6) {
                            illegalattempted = 6;
                        } else {
                            illegalattempted = illegalattempted + 1;
                        }
                        // The counter uses a 10-minute sliding expiration. Ten minutes without a
                        // new failure reset it, while each failure pushes the expiry forward
                        // again.
                        HttpRuntime.Cache.Insert("AttemptCount_" + _userID, illegalattempted, null, System.Web.Caching.Cache.NoAbsoluteExpiration, new TimeSpan(0, 10, 0));
                    }
                }
            } catch (Exception ex) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.VerifyPIN: Exception: " + ex.Message.ToString(), MFA.Utilities.Logging.LOGERROR);
            }
            return verified;
        }

        /// <summary>
        /// Hashes PIN plus salt with SHA1, as the uppercase hex string the framework produces, and
        /// appends the salt in clear. This stored layout is what VerifyPIN splits apart again.
        /// </summary>
        public string CreatePINHash(string pin, string salt) {
            return (FormsAuthentication.HashPasswordForStoringInConfigFile(pin + salt, "SHA1") + salt);
        }

        /// <summary>
        /// Calls OTPManager with a positional array of user id, seed, entered code, temporary
        /// password, account name and VIP credential id. That order must match what the OTP manager
        /// expects. The cached MembershipUser must be loaded, because its UserName is read
        /// directly.
        /// </summary>
        public VerifiedOTPStatus VerifyOneTimePassword(string password, bool loopThroughOATHTokens = false) {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.VerifyOneTimePassword :" + this._currentRegistrationMethod, MFA.Utilities.Logging.LOGDEBUG);

            VerifiedOTPStatus vos;

            if (loopThroughOATHTokens) {
                // This will allow for the OTP verification to succeed on ANY of the associated OATH tokens
                // Use this option if you can't determine specifically which OATH token the user is using to login
                vos = global::NorsaNo.OTP.OTPManager.VerifyOTP(this._currentRegistrationMethod, new object[] { _userID, _oathSeed, password, _tempPassword, _membershipUser.UserName, SelectedVIPCredentialId });
                // The primary seed is tried first. Only if it fails is each saved OATH token tried
                // in turn, stopping at the first success, so the returned status is the last
                // attempt's result.
                if (vos != VerifiedOTPStatus.Success) {
                    foreach (KeyValuePair<string, IOATHToken> keyValue in OATHTokens) {
                        IOATHToken currToken = keyValue.Value;
                        vos = global::NorsaNo.OTP.OTPManager.VerifyOTP(this._currentRegistrationMethod, new object[] { _userID, currToken.OATH, password, _tempPassword, _membershipUser.UserName, SelectedVIPCredentialId });
                        if (vos == VerifiedOTPStatus.Success) {
                            break;
                        }
                    }
                }
            } else {
                // By default we assume a person wants to verify against the primary OATH token on the account
                var currentOATH = (SelectedOATHToken == null ? _oathSeed : SelectedOATHToken.OATH);
                // A token chosen through SelectedOATHToken takes priority. Otherwise the profile's
                // single OATHSeed is used.
                vos = global::NorsaNo.OTP.OTPManager.VerifyOTP(this._currentRegistrationMethod, new object[] { _userID, currentOATH, password, _tempPassword, _membershipUser.UserName, SelectedVIPCredentialId });
            }

            
            // Only a successful code resets the multi-factor attempt log. Callers record failures
            // themselves through AddMultiFactorAttempt.
            if (vos == VerifiedOTPStatus.Success) {
                this.ClearMultiFactorAttempts();
            }
            
            return vos;
        }

        /// <summary>
        /// Copies the values into the fields, then saves through SetProfileProperties. That method
        /// writes only the contact and question fields enabled in the environment, and never writes
        /// FirstName or LastName, so the names stay in memory only. Any save failure returns false.
        /// </summary>
        public bool RegisterUser(string phone1, string phone2, string phone3, string phone4, string email1, string email2, string email3, string email4, string kbq1, string kbq2, string kbq3, string kba1, string kba2, string kba3, string firstName, string lastName) {

            _firstName = firstName;
            _lastName = lastName;
            _email1 = email1;
            _email2 = email2;
            _email3 = email3;
            _email4 = email4;
            _phone1 = phone1;
            _phone2 = phone2;
            _phone3 = phone3;
            _phone4 = phone4;
            _kbq1 = kbq1;
            _kbq2 = kbq2;
            _kbq3 = kbq3;
            _kba1 = kba1;
            _kba2 = kba2;
            _kba3 = kba3;

            try {
                SetProfileProperties();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Checks the profile group list of any user id, not just the loaded one. An empty or blank
        /// groupName counts as a match. Any exception returns false after the previous HttpContext
        /// user is restored.
        /// </summary>
        public bool IsUserInGroup(string userId, string groupName) {
            var result = false;
            var currentContextPrincipal = _principal;
            var currentPrincipal = HttpContext.Current.User;
            try {
                if (string.IsNullOrEmpty(groupName.Trim())) {
                    result = true;
                } else {
                    // Swaps in a principal for userId so Profile.Initialize loads that account's
                    // properties. The role name is a placeholder that nothing here checks.
                    HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(userId), new string[] { "dummy" });
                    HttpContext.Current.Profile.Initialize(userId, true);

                    var grouparray = HttpContext.Current.Profile.GetPropertyValue("GroupList").ToString();
                    MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.GroupList - " + grouparray, MFA.Utilities.Logging.LOGDEBUG);

                    Char delimiter;
                    // Distinguished names contain commas, so a list containing ';' is split on
                    // ';'. Otherwise the list is a plain comma list.
                    if (grouparray.Contains(";")) {
                        delimiter = ';';
                    } else {
                        delimiter = ',';
                    }

                    var grouparraySplit = grouparray.Split(delimiter);
                    var groupnames = groupName.Split(',');

                    for (int i = 0; i <= grouparraySplit.Length - 1; i++) {

                        if (grouparraySplit[i].Trim() != "") {
                            for (int j = 0; j <= groupnames.Length - 1; j++) {
                                // Each entry is cut at its first comma, stripped of "CN=" and
                                // compared case-insensitively with each requested name. Example:
                                // the entry "CN=Admins,OU=Groups" and the request "staff, admins"
                                // give "ADMINS", which matches the second name.
                                if (grouparraySplit[i].ToUpper().Split(',')[0].Replace("CN=", "").Trim() == groupnames[j].ToUpper().Trim()) {
                                    result = true;
                                    break;
                                }
                            }
                            if (result) {
                                break;
                            }
                        }

                    }
                    // The original request user is restored on the success path as well as in the
                    // catch.
                    HttpContext.Current.User = currentPrincipal;
                    _principal = currentContextPrincipal;

                }
                return result;
            } catch (Exception e) {
                HttpContext.Current.User = currentPrincipal;
                _principal = currentContextPrincipal;
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.IsUserInGroup: Exception - " + e.Message, MFA.Utilities.Logging.LOGERROR);
                return false;
            }
        }

        /// <summary>
        /// Case-insensitive test against the loaded _groups, using comma-separated names with
        /// optional spaces. It uses BinarySearch, so _groups must be sorted with
        /// InvariantCultureIgnoreCase, which GetProfileProperties does. An empty groupName counts
        /// as a match. A null groupName throws before the try.
        /// </summary>
        public bool InProfileGroup(string groupName) {
            var result = false;
            if (string.IsNullOrEmpty(groupName.Trim())) {
                result = true;
            } else {
                try {
                    MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.GroupList - " + string.Join(",", _groups), MFA.Utilities.Logging.LOGDEBUG);
                    MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.GroupName - " + groupName, MFA.Utilities.Logging.LOGDEBUG);

                    // Example: "Admins , Staff" splits into "Admins" and "Staff". The first name
                    // found ends the loop.
                    foreach (string gn in System.Text.RegularExpressions.Regex.Split(groupName, @"\s*,\s*")) {
                        if (Array.BinarySearch(_groups, gn, StringComparer.InvariantCultureIgnoreCase) >= 0) {
                            result = true;
                            break;
                        }
                    }
                } catch (Exception e) {
                    MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.InProfileGroup: Exception - " + e.Message, MFA.Utilities.Logging.LOGERROR);
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the fields and collections from the profile of _userID while the request user is
        /// swapped. It works out whether the user counts as registered, loads groups, tokens,
        /// fingerprints, histories and the attempt log, then restores the original user. Any
        /// exception restores the user, marks the user unregistered and is rethrown for GetUserBase
        /// to handle.
        /// </summary>
        public void GetProfileProperties() {
            var currentContextPrincipal = _principal;
            var currentPrincipal = HttpContext.Current.User;
            try {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.GetProfileProperties", MFA.Utilities.Logging.LOGDEBUG, (int)MFA.Utilities.Logging.LogVerbosity.Complex);

                // The profile system resolves properties for HttpContext.Current.User, so the swap
                // makes every read below return _userID's values.
                HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(_userID), new string[] { "dummy" });

                _firstName = (string)HttpContext.Current.Profile.GetPropertyValue("FirstName");
                _lastName = (string)HttpContext.Current.Profile.GetPropertyValue("LastName");

                _auxID1 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID1");
                _auxID2 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID2");
                _auxID3 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID3");
                _auxID4 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID4");
                _auxID5 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID5");
                _auxID6 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID6");
                _auxID7 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID7");
                _auxID8 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID8");
                _auxID9 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID9");
                _auxID10 = (string)HttpContext.Current.Profile.GetPropertyValue("AuxID10");

                // The profile property read into _numberProfiles is named by the environment's
                // PhoneCarrierField setting, not by a fixed name.
                _numberProfiles = (string)HttpContext.Current.Profile.GetPropertyValue(global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.PhoneCarrierField);

                // Ten items are counted: four phones, four emails, the question set and the PIN.
                // An item counts as missing only when it is empty and its matching *Initialization
                // setting is "True". The user is unregistered only when all ten are missing.
                // Example: if PhoneInitialization is not "True", at most 6 items can be missing,
                // so the user always counts as registered.
                var totalPropertyCount = 0;
                var missingPropertyCount = 0;

                totalPropertyCount = totalPropertyCount + 1;
                // Phones are read with ToString, so a null phone value throws and sends the whole
                // load into the outer catch. Emails are cast and may be null.
                _phone1 = HttpContext.Current.Profile.GetPropertyValue("Phone1").ToString();
                if (string.IsNullOrEmpty(_phone1) && ConfigurationManager.AppSettings["PhoneInitialization"] == "True") {
                    missingPropertyCount = missingPropertyCount + 1;
                }

                totalPropertyCount = totalPropertyCount + 1;
                _phone2 = HttpContext.Current.Profile.GetPropertyValue("Phone2").ToString();
                if (string.IsNullOrEmpty(_phone2) && ConfigurationManager.AppSettings["PhoneInitialization"] == "True") {
                    missingPropertyCount = missingPropertyCount + 1;
                }

                totalPropertyCount = totalPropertyCount + 1;
                _phone3 = HttpContext.Current.Profile.GetPropertyValue("Phone3").ToString();
                if (string.IsNullOrEmpty(_phone3) && ConfigurationManager.AppSettings["PhoneInitialization"] == "True") {
                    missingPropertyCount = missingPropertyCount + 1;
                }

                totalPropertyCount = totalPropertyCount + 1;
                _phone4 = HttpContext.Current.Profile.GetPropertyValue("Phone4").ToString();
                if (string.IsNullOrEmpty(_phone4) && ConfigurationManager.AppSettings["PhoneInitialization"] == "True") {
                    missingPropertyCount = missingPropertyCount + 1;
                }

                totalPropertyCount = totalPropertyCount + 1;
                _email1 = (string)HttpContext.Current.Profile.GetPropertyValue("Email1");
                if (string.IsNullOrEmpty(_email1) && ConfigurationManager.AppSettings["EmailInitialization"] == "True") {
                    missingPropertyCount = missingPropertyCount + 1;
                }

                totalPropertyCount = totalPropertyCount + 1;
                _email2 = (string)HttpContext.Current.Profile.GetPropertyValue("Email2");
                if (string.IsNullOrEmpty(_email2) && ConfigurationManager.AppSettings["EmailInitialization"] == "True") {
                    missingPropertyCount = missingPropertyCount + 1;
                }

                totalPropertyCount = totalPropertyCount + 1;
                _email3 = (string)HttpContext.Current.Profile.GetPropertyValue("Email3");
                if (string.IsNullOrEmpty(_email3) && ConfigurationManager.AppSettings["EmailInitialization"] == "True") {
                    missingPropertyCount = missingPropertyCount + 1;
                }

                totalPropertyCount = totalPropertyCount + 1;
                _email4 = (string)HttpContext.Current.Profile.GetPropertyValue("Email4");
                if (string.IsNullOrEmpty(_email4) && ConfigurationManager.AppSettings["EmailInitialization"] == "True") {
                    missingPropertyCount = missingPropertyCount + 1;
                }

                // kba2 and kbq2 hold ';'-separated lists of every answer and question. kbq3 and
                // kba3 hold a separate help-desk pair.
                var kbaTemp = (string)HttpContext.Current.Profile.GetPropertyValue("kba2");
                var kbqTemp = (string)HttpContext.Current.Profile.GetPropertyValue("kbq2");

                HelpDeskKbq = (string)HttpContext.Current.Profile.GetPropertyValue("kbq3");
                HelpDeskKba = (string)HttpContext.Current.Profile.GetPropertyValue("kba3");

                totalPropertyCount = totalPropertyCount + 1;
                // The lists drop empty entries. SetProfilePropertiesFull later joins them back
                // with ';'.
                this.KbaList = kbaTemp.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                this.KbqList = kbqTemp.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Pairs are used only when both lists are non-empty and equal in length, so
                // question i always belongs to answer i.
                if (kbaTemp.Length > 0 && kbqTemp.Length > 0 && this.KbaList.Length == this.KbqList.Length) {

                    // KBACount picks how many random pairs to load into the KBA1–3 and KBQ1–3
                    // fields. Each branch also requires at least that many pairs. Otherwise the
                    // else branch puts a fixed value into _kba1 and may count the questions as
                    // missing.
                    if (this.KbaList.Length >= 1 && ConfigurationManager.AppSettings["KBACount"] == "1") {
                        Get1Kba(this.KbaList.Length, kbqTemp, kbaTemp);
                    } else if (this.KbaList.Length >= 2 && ConfigurationManager.AppSettings["KBACount"] == "2") {
                        Get2Kba(this.KbaList.Length, kbqTemp, kbaTemp);
                    } else if (this.KbaList.Length >= 3 && ConfigurationManager.AppSettings["KBACount"] == "3") {
                        Get3Kba(this.KbaList.Length, kbqTemp, kbaTemp);
                    } else {
                        _kba1 = "123456";
                        if (ConfigurationManager.AppSettings["QuesInitialization"] == "True") {
                            missingPropertyCount = missingPropertyCount + 1;
                        }
                    }
                } else {
                    this.KbaList = new string[0];
                    this.KbqList = new string[0];
                    _kba1 = "123456";
                    if (ConfigurationManager.AppSettings["QuesInitialization"] == "True") {
                        missingPropertyCount = missingPropertyCount + 1;
                    }
                }

                totalPropertyCount = totalPropertyCount + 1;
                _pinHash = HttpContext.Current.Profile.GetPropertyValue("pinHash").ToString();
                if (string.IsNullOrEmpty(_pinHash) && ConfigurationManager.AppSettings["PINInitialization"] == "True") {
                    missingPropertyCount = missingPropertyCount + 1;
                }

                // The count comparison above decides registration.
                _isRegistered = ((totalPropertyCount == missingPropertyCount) ? false : true);

                _helpdeskEmail = global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.HelpdeskEmail;
                _helpdeskEmail2 = global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.HelpdeskEmail2;
                _helpdeskPhone = global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.HelpdeskPhone;
                _helpdeskPhone2 = global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.HelpdeskPhone2;
                // Each optional value is parsed only when non-empty. A parse failure falls back to
                // the constructor-style default instead of failing the whole load.
                if (HttpContext.Current.Profile.GetPropertyValue("CertResetDate").ToString().Length > 0) {
                    try { this._certResetDate = Convert.ToDateTime(HttpContext.Current.Profile.GetPropertyValue("CertResetDate").ToString()); } catch { this._certResetDate = DateTime.Now.AddYears(-10); }
                }

                if (HttpContext.Current.Profile.GetPropertyValue("CertCount").ToString().Length > 0) {
                    try { this._certCount = Convert.ToInt16(HttpContext.Current.Profile.GetPropertyValue("CertCount").ToString()); } catch { this._certCount = 0; }
                }

                if (HttpContext.Current.Profile.GetPropertyValue("MobileResetDate").ToString().Length > 0) {
                    try { this._mobileResetDate = Convert.ToDateTime(HttpContext.Current.Profile.GetPropertyValue("MobileResetDate").ToString()); } catch { this._mobileResetDate = DateTime.Now.AddYears(-10); }
                }

                if (HttpContext.Current.Profile.GetPropertyValue("MobileCount").ToString().Length > 0) {
                    try { this._mobileCount = Convert.ToInt16(HttpContext.Current.Profile.GetPropertyValue("MobileCount").ToString()); } catch { this._mobileCount = 0; }
                }

                if (HttpContext.Current.Profile.GetPropertyValue("CertSerialNumber").ToString().Length > 0) {
                    try { this._certSerialNumber = HttpContext.Current.Profile.GetPropertyValue("CertSerialNumber").ToString(); } catch { this._certSerialNumber = ""; }
                }

                if (HttpContext.Current.Profile.GetPropertyValue("CertExpiration").ToString().Length > 0) {
                    try { this._certExpiration = HttpContext.Current.Profile.GetPropertyValue("CertExpiration").ToString(); } catch { this._certExpiration = ""; }
                }

                if (HttpContext.Current.Profile.GetPropertyValue("ExtSyncPwdDate").ToString().Length > 0) {
                    try { this._extSyncPwdDate = Convert.ToDateTime(HttpContext.Current.Profile.GetPropertyValue("ExtSyncPwdDate").ToString()); } catch { this._extSyncPwdDate = DateTime.Now.AddYears(-10); }
                }

                if (HttpContext.Current.Profile.GetPropertyValue("iOSDevices").ToString().Length > 0) {
                    // The device list is stored encrypted and decrypted here. SetProfileiOSDevices
                    // encrypts it again when saving.
                    try { this._iOSDevices = MFA.Utilities.Encryption.DecryptString2(HttpContext.Current.Profile.GetPropertyValue("iOSDevices").ToString()); } catch { this._iOSDevices = ""; }
                }

                if (HttpContext.Current.Profile.GetPropertyValue("GroupList").ToString().Length > 0) {
                    try {
                        var sGroup = HttpContext.Current.Profile.GetPropertyValue("GroupList").ToString();
                        // A ';' list is treated as distinguished names: _fullgroups keeps the full
                        // strings and _groups gets just the common name. Example:
                        // "CN=Admins,OU=Groups;CN=Staff,OU=Groups" gives _groups Admins and Staff,
                        // with both full strings in _fullgroups.
                        if (sGroup.Contains(";")) {
                            this._groups = sGroup.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            this._fullgroups = sGroup.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            for (var i = 0; i < this._groups.Length; i++) {
                                var str = this._groups[i];
                                if (str.ToLower().Contains("cn=")) {
                                    // Trace for "CN=Admins,OU=Groups": removing CN= and OU= gives
                                    // "Admins,Groups", and the first comma part, "Admins", is
                                    // kept. Entries without "cn=" stay unchanged.
                                    str = str.Substring(str.IndexOf("CN=", StringComparison.InvariantCultureIgnoreCase));

                                    str = str.Replace("CN=", "").Replace("cn=", "");
                                    str = str.Replace("OU=", "").Replace("ou=", "");
                                    str = str.Replace("DC=", "").Replace("dc=", "");

                                    this._groups[i] = str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                                }
                            }
                        } else {
                            // For a comma list both fields refer to the same array, so the two
                            // sorts below act on one array.
                            this._groups = sGroup.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            this._fullgroups = this._groups;
                        }
                        // Sorting with the same comparer that InProfileGroup's BinarySearch uses
                        // is what lets those lookups find entries.
                        Array.Sort(this._groups, StringComparer.InvariantCultureIgnoreCase);
                        Array.Sort(this._fullgroups, StringComparer.InvariantCultureIgnoreCase);
                    } catch {
                        this._groups = new string[0];
                        this._fullgroups = new string[0];
                    }
                }

                // UserKey must be loaded before the collections below, because each of them is
                // fetched by UserKey.
                _profileUserKey = HttpContext.Current.Profile.GetPropertyValue("UserKey").ToString();
                this.Fingerprints = global::NorsaNo.DFP.FPManager.GetFPs(this.UserKey);
                this.PushNotificationTokens = global::NorsaNo.OTP.PushNotification.PushNotificationTokenManager.GetTokens(this.UserKey);
                this.OATHTokens = global::NorsaNo.OTP.OATHTokenManager.GetTokens(this.UserKey);
                // The stored history replaces the list built in the constructor. One entry for the
                // current request is then appended, and GetPreviousAccessHistory skips that last
                // entry.
                this.AccessHistories = global::NorsaNo.Foundation.AccessHistoryManager.GetAccessHistories(this.UserKey);
                this.AddAccessHistory(HttpContext.Current.Request.UserAgent, MFA.Utilities.Tools.GetClientHostAddress(), "");

                string selectedVIPCredential;
                // VIP credentials are keyed by the lower-cased membership user name, so a loaded
                // MembershipUser is required here.
                this.VIPCredentials = global::NorsaNo.Integration.SymantecVIP.VIPManager.GetVIPCredentials(_membershipUser.UserName.ToLower(), out selectedVIPCredential);

                var i1 = 1;
                ExtProperties = new Dictionary<string, string>();
                // Reads ExtProperty1, ExtProperty2, … until the first number with no property
                // defined. A gap stops the scan: with 1, 2 and 4 defined, only 1 and 2 are loaded.
                while (System.Web.Profile.ProfileBase.Properties["ExtProperty" + i1] != null) {
                    var ext = HttpContext.Current.Profile.GetPropertyValue("ExtProperty" + i1).ToString();
                    ExtProperties.Add("ExtProperty" + i1, ext);
                    i1++;
                }

                _oathSeed = (System.Web.Profile.ProfileBase.Properties["OATHSeed"] != null ? HttpContext.Current.Profile.GetPropertyValue("OATHSeed").ToString() : "");
                // A non-empty single seed is also added to the OATH token collection, with a
                // localized default used as both its name and device id.
                if (!string.IsNullOrEmpty(_oathSeed)) {
                    var defaultName = MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(this.Language, "registrationmethod_oath2", "NorsaNo OTP Mobile App");
                    this.AddOATHToken(this.UserKey, defaultName, defaultName, _oathSeed);
                }

                _behaveBioProfile = global::NorsaNo.Integration.BehavioSec.BehaveBioManager.GetBehaveBioProfile();
                try {
                    // The attempt log loads only once per object. When the throttle field is
                    // "session", it starts as an empty in-memory dictionary and is never saved to
                    // the profile.
                    if (_multiFactorAttempts == null) {
                        if (global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleField.ToLower().Equals("session")) {
                            _multiFactorAttempts = new Dictionary<DateTime, string>();
                        } else {
                            string throttleValue = HttpContext.Current.Profile.GetPropertyValue(global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleField).ToString();
                            // The stored format is "timestamp,type;timestamp,type" with round-trip
                            // timestamps, the same format AddMultiFactorAttempt writes.
                            // RoundtripKind keeps the UTC kind, so comparisons with UtcNow stay
                            // consistent. A malformed entry or a duplicate timestamp lands in the
                            // catch and leaves an empty log.
                            _multiFactorAttempts = throttleValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(part => part.Split(','))
                                .ToDictionary(split => DateTime.Parse(split[0], null, System.Globalization.DateTimeStyles.RoundtripKind), split => split[1]);
                        }
                    }
                } catch {
                    _multiFactorAttempts = new Dictionary<DateTime, string>();
                }

                HttpContext.Current.User = currentPrincipal;
                _principal = currentContextPrincipal;

            } catch (Exception e) {
                // The catch restores the request user before rethrowing, so a failed load does not
                // leave the swapped principal in place.
                HttpContext.Current.User = currentPrincipal;
                _principal = currentContextPrincipal;

                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.GetProfileProperties: Exception - " + e.Message, MFA.Utilities.Logging.LOGERROR, (int)MFA.Utilities.Logging.LogVerbosity.Basic);
                _isRegistered = false;
                throw;
            }
        }

        /// <summary>
        /// Picks one random pair from count entries, so count must be at least 1, which the caller
        /// checks.
        /// </summary>
        private void Get1Kba(int count, string splitStringQ, string splitStringA) {
            var kbaList = splitStringA.Split(new char[] { ';' });
            var kbqList = splitStringQ.Split(new char[] { ';' });
            var pick_1 = count;
            var rand_1 = new Random();
            var i_1 = rand_1.Next(0, pick_1);
            _kba1 = kbaList[i_1];
            _kbq1 = kbqList[i_1];
        }

        /// <summary>
        /// Picks two different random pairs. The retry loop ends only because the caller guarantees
        /// at least two entries; with one entry it would never end.
        /// </summary>
        private void Get2Kba(int count, string splitStringQ, string splitStringA) {
            var kbaList = splitStringA.Split(new char[] { ';' });
            var kbqList = splitStringQ.Split(new char[] { ';' });
            var pick_2 = count;
            var rand_1 = new Random();
            var i_1 = rand_1.Next(0, pick_2);
            var i_2 = rand_1.Next(0, pick_2);
            while (i_1 == i_2) {
                i_2 = rand_1.Next(0, pick_2);
            }
            _kba1 = kbaList[i_1];
            _kba2 = kbaList[i_2];
            _kbq1 = kbqList[i_1];
            _kbq2 = kbqList[i_2];
        }

        /// <summary>
        /// Picks three different pairs by drawing from a shrinking pool of indices. Example with
        /// count 5: the pool is 0–4. Drawing position 3 takes value 3, leaving 0,1,2,4. Drawing
        /// position 3 again takes value 4, leaving 0,1,2, and the last draw picks from those three.
        /// </summary>
        private void Get3Kba(int count, string splitStringQ, string splitStringA) {
            var kbaList = splitStringA.Split(new char[] { ';' });
            var kbqList = splitStringQ.Split(new char[] { ';' });
            var pick_3 = count;
            var pick_2 = count - 1;
            var pick_1 = count - 2;
            var rand_1 = new Random();
            var tempArr = new ArrayList();
            for (var i = 0; i < count; i++) {
                tempArr.Add(i);
            }

            var i_1 = rand_1.Next(0, pick_3);
            int i_1_value = Convert.ToInt16(tempArr[i_1]);
            // ArrayList.Remove removes by value, not by position, which is why the drawn value
            // rather than the drawn index is passed.
            tempArr.Remove(i_1_value);

            var i_2 = rand_1.Next(0, pick_2);
            int i_2_value = Convert.ToInt16(tempArr[i_2]);
            tempArr.Remove(i_2_value);

            var i_3 = rand_1.Next(0, pick_1);
            int i_3_value = Convert.ToInt16(tempArr[i_3]);

            _kba1 = kbaList[i_1_value];
            _kba2 = kbaList[i_2_value];
            _kba3 = kbaList[i_3_value];
            _kbq1 = kbqList[i_1_value];
            _kbq2 = kbqList[i_2_value];
            _kbq3 = kbqList[i_3_value];
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// The status from the most recent GetUserBase call.
        /// </summary>
        public ContextUserStatus Status { get { return _status; } }

        public string UserID {
            get { return _userID; }
            set { _userID = value; }
        }

        /// <summary>
        /// Prefers the profile's UserKey, then the membership user name, then _userID.
        /// Fingerprints, tokens and histories are stored under this key, so it must be stable
        /// between reads and writes.
        /// </summary>
        public string UserKey {
            get {
                if (MFA.Utilities.Extension.IsNullOrEmpty(this._profileUserKey)) {
                    if (_membershipUser != null) {
                        return _membershipUser.UserName;
                    } else {
                        return _userID;
                    }
                } else {
                    return _profileUserKey;
                }
            }
        }

        /// <summary>
        /// Reads straight from the cached MembershipUser, so it throws if no account was loaded.
        /// </summary>
        public DateTime LastPasswordChangedDate {
            get { return _membershipUser.LastPasswordChangedDate; }
        }

        public string Comment {
            get { return _membershipUser.Comment; }
        }

        public string InputUserID { get; set; }

        public string InputPassword { get; set; }

        public bool? InputKiosk { get; set; }

        public string AuxID1 {
            get { return _auxID1; }
            set { _auxID1 = value; }
        }

        public string AuxID2 { get { return _auxID2; } set { _auxID2 = value; } }

        public string AuxID3 { get { return _auxID3; } set { _auxID3 = value; } }

        public string AuxID4 { get { return _auxID4; } set { _auxID4 = value; } }

        public string AuxID5 { get { return _auxID5; } set { _auxID5 = value; } }

        public string AuxID6 { get { return _auxID6; } set { _auxID6 = value; } }

        public string AuxID7 { get { return _auxID7; } set { _auxID7 = value; } }

        public string AuxID8 { get { return _auxID8; } set { _auxID8 = value; } }

        public string AuxID9 { get { return _auxID9; } set { _auxID9 = value; } }

        public string AuxID10 { get { return _auxID10; } set { _auxID10 = value; } }

        public string NumberProfiles {
            get { return _numberProfiles; }
            set { _numberProfiles = value; }
        }

        /// <summary>
        /// Generated once per instance on first read and then reused.
        /// </summary>
        public string CRI {
            get {
                if (_cri == null) {
                    var cri = new CRIHelper();
                    _cri = cri.GenerateCRI();
                }
                return _cri;
            }
        }

        /// <summary>
        /// Generated on first read, with the length taken from the saltSize app setting, then
        /// cached for this instance. VerifyPIN uses this value's length to cut the salt off the
        /// stored hash, so saltSize must keep matching the length used when existing PINs were
        /// hashed.
        /// </summary>
        public string Salt {
            get {
                if (_salt == null) {
                    var cri = new CRIHelper();
                    _salt = cri.GenerateCRI(Convert.ToInt16(ConfigurationManager.AppSettings["saltSize"].ToString()));
                }
                return _salt;
            }
        }

        /// <summary>
        /// Holds the value saved before each profile swap. The swap methods put it back when they
        /// finish normally.
        /// </summary>
        public IPrincipal Principal { get { return _principal; } }

        public RegistrationMethod CurrentRegistrationMethod {
            get { return _currentRegistrationMethod; }
            set { _currentRegistrationMethod = value; }
        }

        public RegistrationMethod RegistrationMethods {
            get { return _registrationMethods; }
            set { _registrationMethods = value; }
        }

        /// <summary>
        /// Set by ValidateUser, ChangePassword and ResetPassword. GetCustomToken substitutes it for
        /// {Password}.
        /// </summary>
        public string Password {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Holds the stored salted hash, or the plain PIN for open-PIN checks. SetProfileProperties
        /// saves it when PINs are enabled.
        /// </summary>
        public string PinHash {
            get { return _pinHash; }
            set { _pinHash = value; }
        }

        public string Email1 {
            get { return _email1; }
            set { _email1 = value; }
        }

        public string Email2 {
            get { return _email2; }
            set { _email2 = value; }
        }

        public string Email3 {
            get { return _email3; }
            set { _email3 = value; }
        }

        public string Email4 {
            get { return _email4; }
            set { _email4 = value; }
        }

        public string SelectedEmail {
            get { return _selectedEmail; }
            set { _selectedEmail = value; }
        }

        public string SelectedEmailType {
            get { return _selectedEmailType; }
            set { _selectedEmailType = value; }
        }

        public bool BrowserRegistered {
            get { return _isBrowserRegistered; }
            set { _isBrowserRegistered = value; }
        }

        public DateTime CertResetDate {
            get { return _certResetDate; }
            set { _certResetDate = value; }
        }

        public Int16 CertCount {
            get { return _certCount; }
            set { _certCount = value; }
        }

        public DateTime MobileResetDate {
            get { return _mobileResetDate; }
            set { _mobileResetDate = value; }
        }

        public Int16 MobileCount {
            get { return _mobileCount; }
            set { _mobileCount = value; }
        }

        public DateTime ExtSyncPwdDate {
            get { return _extSyncPwdDate; }
            set { _extSyncPwdDate = value; }
        }

        public string Phone1 {
            get { return _phone1; }
            set { _phone1 = value; }
        }

        public string Phone2 {
            get { return _phone2; }
            set { _phone2 = value; }
        }

        public string Phone3 {
            get { return _phone3; }
            set { _phone3 = value; }
        }

        public string Phone4 {
            get { return _phone4; }
            set { _phone4 = value; }
        }

        public string SelectedNumber {
            get { return _selectedNumber; }
            set { _selectedNumber = value; }
        }

        public string SelectedHelpDesk {
            get { return _selectedHelpDesk; }
            set { _selectedHelpDesk = value; }
        }

        public string SelectedHelpdeskPhone {
            get { return _selectedHelpDeskPhone; }
            set { _selectedHelpDeskPhone = value; }
        }

        public string FirstName {
            get { return _firstName; }
            set { _firstName = value; }
        }

        public string LastName {
            get { return _lastName; }
            set { _lastName = value; }
        }

        /// <summary>
        /// PasswordViewDisplayID selects which field identifies the user on screen. Unlisted codes,
        /// or a missing setting, fall back to _userID. Code 31 expands the CustomToken template.
        /// </summary>
        public string DisplayID {
            get {
                string resultValue = "";
                switch (MFA.Utilities.Tools.ReadAppSettings("PasswordViewDisplayID", "0")) {
                    case "0":
                        resultValue = _userID;
                        break;
                    case "1":
                        resultValue = _firstName;
                        break;
                    case "2":
                        resultValue = _lastName;
                        break;
                    case "3":
                        resultValue = _phone1;
                        break;
                    case "4":
                        resultValue = _phone2;
                        break;
                    case "5":
                        resultValue = _phone3;
                        break;
                    case "6":
                        resultValue = _phone4;
                        break;
                    case "7":
                        resultValue = _email1;
                        break;
                    case "8":
                        resultValue = _email2;
                        break;
                    case "9":
                        resultValue = _auxID1;
                        break;
                    case "10":
                        // Returns the part before '@' only when '@' is at index 2 or later.
                        // "ab@host" gives "ab", while "a@host" is returned whole.
                        if (_email1.IndexOf("@") > 1) {
                            resultValue = _email1.Substring(0, _email1.IndexOf("@"));
                        } else {
                            resultValue = _email1;
                        }
                        break;
                    case "11":
                        if (_email2.IndexOf("@") > 1) {
                            resultValue = _email2.Substring(0, _email2.IndexOf("@"));
                        } else {
                            resultValue = _email2;
                        }
                        break;
                    case "12":
                        resultValue = _auxID2;
                        break;
                    case "13":
                        resultValue = _auxID3;
                        break;
                    case "14":
                        resultValue = _auxID4;
                        break;
                    case "15":
                        resultValue = _auxID5;
                        break;
                    case "16":
                        resultValue = _auxID6;
                        break;
                    case "17":
                        resultValue = _auxID7;
                        break;
                    case "18":
                        resultValue = _auxID8;
                        break;
                    case "19":
                        resultValue = _auxID9;
                        break;
                    case "20":
                        resultValue = _auxID10;
                        break;
                    case "21":
                        resultValue = _email3;
                        break;
                    case "22":
                        resultValue = _email4;
                        break;
                    case "23":
                        if (_email3.IndexOf("@") > 1) {
                            resultValue = _email3.Substring(0, _email3.IndexOf("@"));
                        } else {
                            resultValue = _email3;
                        }
                        break;
                    case "24":
                        if (_email4.IndexOf("@") > 1) {
                            resultValue = _email4.Substring(0, _email4.IndexOf("@"));
                        } else {
                            resultValue = _email4;
                        }
                        break;
                    case "31":
                        resultValue = this.GetCustomToken();
                        break;
                    default:
                        resultValue = _userID;
                        break;
                }
                return resultValue;
            }
        }

        public string FullName {
            get { return _firstName + " " + _lastName; }
        }

        public string TempPassword {
            get { return _tempPassword; }
            set { _tempPassword = value; }
        }

        public string ImageUrl {
            get { return _imageURL; }
            set { _imageURL = value; }
        }

        public string KBQ1 {
            get { return _kbq1; }
            set { _kbq1 = value; }
        }

        public string KBQ2 {
            get { return _kbq2; }
            set { _kbq2 = value; }
        }

        public string KBQ3 {
            get { return _kbq3; }
            set { _kbq3 = value; }
        }

        public string KBA1 {
            get { return _kba1; }
            set { _kba1 = value; }
        }

        public string KBA2 {
            get { return _kba2; }
            set { _kba2 = value; }
        }

        public string KBA3 {
            get { return _kba3; }
            set { _kba3 = value; }
        }

        public string HelpDeskKbq { get; set; }

        public string HelpDeskKba { get; set; }

        /// <summary>
        /// Hold every stored answer and question. They are empty arrays when the pairs are missing
        /// or differ in count. The setters are private, so only GetProfileProperties fills them.
        /// </summary>
        public string[] KbaList { get; private set; }

        public string[] KbqList { get; private set; }

        public string Helpdesk {
            get { return _helpdeskEmail; }
            set { _helpdeskEmail = value; }
        }

        public string Helpdesk2 {
            get { return _helpdeskEmail2; }
            set { _helpdeskEmail2 = value; }
        }

        public string HelpdeskPhone {
            get { return _helpdeskPhone; }
            set { _helpdeskPhone = value; }
        }

        public string HelpdeskPhone2 {
            get { return _helpdeskPhone2; }
            set { _helpdeskPhone2 = value; }
        }

        public string CertSerialNumber {
            get { return _certSerialNumber; }
            set { _certSerialNumber = value; }
        }

        public string CertExpiration {
            get { return _certExpiration; }
            set { _certExpiration = value; }
        }

        public string iOSDevices {
            get { return _iOSDevices; }
            set { _iOSDevices = value; }
        }

        /// <summary>
        /// If registration is still unknown, loads the user and profile once through GetUser. A
        /// failed lookup leaves the value null, which reads as false.
        /// </summary>
        public bool MFARegistered {
            get {
                if (_isRegistered.HasValue) {
                    return _isRegistered.Value;
                } else {
                    try {
                        this.GetUser(_userID, true);
                    } catch {
                        _isRegistered = false;
                    }
                    return _isRegistered ?? false;
                }
            }
        }

        public bool HasExpiredCertificate {
            get { return _hasExpiredCertificate; }
            set { _hasExpiredCertificate = value; }
        }

        /// <summary>
        /// True only when the password rules report 0, meaning expired. Inside the warning window
        /// this is still false.
        /// </summary>
        public bool MustChangePassword {
            get {
                if (this.PasswordExpired() == 0) {
                    return true;
                } else {
                    return false;
                }
            }
        }

        public string ReturnSessionInfo {
            get { return _returnSessionInfo; }
            set { _returnSessionInfo = value; }
        }

        /// <summary>
        /// The setter stores the array as given, without sorting. InProfileGroup's binary search
        /// needs it sorted with InvariantCultureIgnoreCase.
        /// </summary>
        public string[] Groups {
            get { return _groups; }
            set { _groups = value; }
        }

        /// <summary>
        /// Full group strings, distinguished names when the stored list used ';'. GetCustomToken
        /// joins them with ';' for {FullGroups}.
        /// </summary>
        public string[] FullGroups {
            get { return _fullgroups; }
            set { _fullgroups = value; }
        }

        /// <summary>
        /// Filled by GetProfileProperties from the numbered ExtProperty fields.
        /// SetProfilePropertiesFull writes every entry back by key, so it must not be null then.
        /// </summary>
        public Dictionary<string, string> ExtProperties { get; set; }

        public string OATHSeed { get { return _oathSeed; } }

        public IFingerprint CurrentFingerprint { get; set; }

        /// <summary>
        /// Builds the fingerprint of the current device under UserKey. It is not added to the
        /// stored set until AddCurrentFingerPrint and SetProfileFingerprints run.
        /// </summary>
        public void SetCurrentFingerprint(NameValueCollection headers, string plugins, string fonts, string screen, string hostAddress, string mobileId, string name, string comment, bool localStorage, bool sessionStorage, bool ieUserData, bool cookieEnabled,string timezone, string id = "") {
            this.CurrentFingerprint = global::NorsaNo.DFP.FPManager.CreateFP(this.UserKey, headers, plugins, fonts, screen, hostAddress, mobileId, name, comment, localStorage, sessionStorage, ieUserData,cookieEnabled, timezone, id);
        }

        /// <summary>
        /// Loaded lazily by UserKey. Setting it to null makes the next read fetch it again, which
        /// ClearProfileFingerprints relies on.
        /// </summary>
        public Dictionary<string, IFingerprint> Fingerprints {
            get {
                if (_fingerprints == null) {
                    _fingerprints = global::NorsaNo.DFP.FPManager.GetFPs(this.UserKey);
                }

                return _fingerprints;
            }
            set { _fingerprints = value; }
        }

        /// <summary>
        /// Like UserKey, but ignores the profile's own UserKey value.
        /// </summary>
        public string UniqueName {
            get {
                if (_membershipUser != null) {
                    return _membershipUser.UserName;
                } else {
                    return _userID;
                }
            }
        }

        public string SelectedVIPCredentialId { get; set; }

        public SortedDictionary<string, string> VIPCredentials { get; set; }

        /// <summary>
        /// Loaded lazily by UserKey on first read. Changes stay in memory until
        /// SetProfilePushNotificationTokens saves them.
        /// </summary>
        public Dictionary<string, IPushNotificationToken> PushNotificationTokens {
            get {
                if (_pushNotificationTokens == null) {
                    _pushNotificationTokens = global::NorsaNo.OTP.PushNotification.PushNotificationTokenManager.GetTokens(this.UserKey);
                }
                return _pushNotificationTokens;
            }
            set { _pushNotificationTokens = value; }
        }

        /// <summary>
        /// Creates the token and adds it to the in-memory collection only.
        /// </summary>
        public IPushNotificationToken AddPushNotificationToken(string userId, string deviceName, string deviceId, PushNotificationDeviceType deviceType, string appName, string appId,
            string tokenValue) {
            var pushToken = global::NorsaNo.OTP.PushNotification.PushNotificationTokenManager.CreateToken(userId, deviceName, deviceId, deviceType, appName, appId, tokenValue);
            global::NorsaNo.OTP.PushNotification.PushNotificationTokenManager.AddToken(this.PushNotificationTokens, pushToken);
            return pushToken;
        }

        /// <summary>
        /// Saves the token collection under UserKey while the request user is swapped to _userID.
        /// callSave is passed through, so a caller can batch this with other profile writes before
        /// saving. A successful save marks the user registered.
        /// </summary>
        public void SetProfilePushNotificationTokens(bool callSave = true) {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfilePushNotificationTokens", MFA.Utilities.Logging.LOGDEBUG);

            var currentContextPrincipal = _principal;
            _principal = new GenericPrincipal(new GenericIdentity(_userID), new string[] { "dummy" });
            var currentPrincipal = HttpContext.Current.User;
            HttpContext.Current.User = _principal;
            try {
                global::NorsaNo.OTP.PushNotification.PushNotificationTokenManager.SetTokens(this.UserKey, this.PushNotificationTokens, callSave);
                _isRegistered = true;
                _principal = currentContextPrincipal;
                HttpContext.Current.User = currentPrincipal;
            } catch (Exception e) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfilePushNotificationTokens - Exception:  " + e.Message.ToString(), MFA.Utilities.Logging.LOGERROR);
                throw e;
            }
        }

        public IPushNotificationToken SelectedPushNotificationToken { get; set; }

        /// <summary>
        /// Loaded lazily by UserKey on first read, and filled during GetProfileProperties,
        /// including the single profile seed.
        /// </summary>
        public Dictionary<string, IOATHToken> OATHTokens {
            get {
                if (_oathSeedDic == null) {
                    _oathSeedDic = global::NorsaNo.OTP.OATHTokenManager.GetTokens(this.UserKey);
                }
                return _oathSeedDic;
            }
            set { _oathSeedDic = value; }
        }

        /// <summary>
        /// Adds to the in-memory collection. SetProfileOATHTokens saves it.
        /// </summary>
        public IOATHToken AddOATHToken(string userId, string deviceName, string deviceId, string oath) {
            var token = global::NorsaNo.OTP.OATHTokenManager.CreateToken(userId, deviceName, deviceId, oath);
            global::NorsaNo.OTP.OATHTokenManager.AddToken(this.OATHTokens, token);
            return token;
        }

        /// <summary>
        /// Removes from memory only. Call SetProfileOATHTokens to make the removal stick.
        /// </summary>
        public void RemoveOATHTokenByDeviceId(string deviceId) {
            global::NorsaNo.OTP.OATHTokenManager.RemoveTokenByDeviceID(this.OATHTokens, deviceId);
        }

        /// <summary>
        /// Saves the OATH token collection under UserKey with an immediate save, then marks the
        /// user registered.
        /// </summary>
        public void SetProfileOATHTokens() {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileOATHTokens", MFA.Utilities.Logging.LOGDEBUG);

            var currentContextPrincipal = _principal;
            _principal = new GenericPrincipal(new GenericIdentity(_userID), new string[] { "dummy" });
            var currentPrincipal = HttpContext.Current.User;
            HttpContext.Current.User = _principal;
            try {
                global::NorsaNo.OTP.OATHTokenManager.SetTokens(this.UserKey, this.OATHTokens, true);
                _isRegistered = true;
                _principal = currentContextPrincipal;
                HttpContext.Current.User = currentPrincipal;
            } catch (Exception e) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileOATHTokens - Exception:  " + e.Message.ToString(), MFA.Utilities.Logging.LOGERROR);
                throw e;
            }
        }

        public IOATHToken SelectedOATHToken { get; set; }

        public IAEState FinalState { get; set; }

        public bool HasPersistentToken { get; set; }

        public bool PersistentTokenExpired { get; set; }

        public string CurrentIP { get; set; }

        /// <summary>
        /// GET: Returns the language the user was using at the time of the application login
        /// </summary>
        public string Language {
            // Inside a request, each read recomputes the value: the session's "UserLanguage"
            // first, then the browser's first language. A value set earlier is therefore
            // overwritten on the next read. Outside a request, the last value is kept, or "en-US"
            // when none is set. Any failure, such as a request with no languages, also gives
            // "en-US".
            get {
                try {
                    if (HttpContext.Current != null) {
                        if ((HttpContext.Current.Session != null) && (HttpContext.Current.Session["UserLanguage"] != null)) {
                            _language = HttpContext.Current.Session["UserLanguage"].ToString();
                        } else {
                            _language = HttpContext.Current.Request.UserLanguages[0];
                        }
                    } else if (string.IsNullOrWhiteSpace(_language)) {
                        _language = "en-US";
                    }
                } catch {
                    _language = "en-US";
                }
                return _language;
            }
            set {
                _language = value;
            }
        }

        public ISecondFactorRequestInfo SecondFactorRequestInfo { get; set; }

        public List<IAccessHistory> AccessHistories { get { return _accessHistories; } set { _accessHistories = value; } }

        /// <summary>
        /// Appends to AccessHistories in memory. SetProfileAccessHistories saves the list.
        /// </summary>
        public void AddAccessHistory(string userAgent, string ip, string authState) {
            AccessHistoryManager.AddAccessHistory(this.AccessHistories, AccessHistoryManager.CreateAccessHistory(userAgent, ip, authState));
        }

        /// <summary>
        /// Saves the access history list with an immediate save. Unlike the other save methods, it
        /// does not change the registered flag.
        /// </summary>
        public void SetProfileAccessHistories() {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileAccessHistories", MFA.Utilities.Logging.LOGDEBUG);

            var currentContextPrincipal = _principal;
            _principal = new GenericPrincipal(new GenericIdentity(_userID), new string[] { "dummy" });
            var currentPrincipal = HttpContext.Current.User;
            HttpContext.Current.User = _principal;
            try {
                global::NorsaNo.Foundation.AccessHistoryManager.SetAccessHistories(this.AccessHistories, true);
                _principal = currentContextPrincipal;
                HttpContext.Current.User = currentPrincipal;
            } catch (Exception e) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileAccessHistories - Exception:  " + e.Message.ToString(), MFA.Utilities.Logging.LOGERROR);
                throw e;
            }
        }

        /// <summary>
        /// Finds the most recent earlier successful access from the access history and the
        /// fingerprint histories. It can exclude private IP addresses. Returns null when neither
        /// source has anything.
        /// </summary>
        public IAccessHistory GetPreviousAccessHistory(bool includePrivateIP = true) {
            IAccessHistory previousAccessHistory = null;

            if (this.AccessHistories != null && this.AccessHistories.Count > 1) {
                // Starts one before the last entry, because the last entry is the current request,
                // added when the profile loaded.
                for (int i = this.AccessHistories.Count - 2; i >= 0; i--) {
                    if (this.AccessHistories[i].AuthState == "Success") {
                        if (includePrivateIP) {
                            previousAccessHistory = this.AccessHistories[i];
                            break;
                        } else {
                            if (!MFA.Utilities.IPTool.IsPrivateIP(this.AccessHistories[i].IP)) {
                                previousAccessHistory = this.AccessHistories[i];
                                break;
                            }
                        }
                    }
                }
            }

            // A fingerprint whose latest history timestamp, from Peek, is newer than the candidate
            // provides the user agent, address and time instead.
            if (this.Fingerprints != null && this.Fingerprints.Count > 0) {
                foreach (IFingerprint ifp in this.Fingerprints.Values) {
                    if (ifp.History != null && ifp.History.Count() > 0) {
                        if (previousAccessHistory == null || previousAccessHistory.Timestamp < ifp.History.Peek().TimeStamp) {

                            if (includePrivateIP || !MFA.Utilities.IPTool.IsPrivateIP(ifp.HostAddress)) {
                                if (previousAccessHistory == null) {
                                    // With no history candidate, a new record is built from the
                                    // fingerprint so the fields below have something to fill.
                                    previousAccessHistory = AccessHistoryManager.CreateAccessHistory(ifp.Headers.UserAgent, ifp.HostAddress, "");
                                }
                                previousAccessHistory.UserAgent = ifp.Headers.UserAgent;
                                previousAccessHistory.IP = ifp.HostAddress;
                                previousAccessHistory.Timestamp = ifp.History.Peek().TimeStamp;
                            }
                        }
                    }
                }
            }
            return previousAccessHistory;
        }

        /// <summary>
        /// These four save a single field each through SetProfileProperty, using the current
        /// in-memory value.
        /// </summary>
        public void SetProfileMobileCount() {
            this.SetProfileProperty("MobileCount", this._mobileCount.ToString());
        }

        public void SetProfileCertCount() {
            this.SetProfileProperty("CertCount", this._certCount.ToString());
        }

        public void SetProfileCertSerialNumber() {
            this.SetProfileProperty("CertSerialNumber", this._certSerialNumber);
        }

        public void SetProfileCertExpiration() {
            this.SetProfileProperty("CertExpiration", this._certExpiration);
        }

        /// <summary>
        /// Records a certificate as "realm:serial:date" in the comma-terminated CertExpiration list
        /// in memory. SetProfileCertExpiration saves it.
        /// </summary>
        public void SetCertExpiration(X509Certificate2 certificate) {
            // RealmID : SerialNumber : ExpirationDate
            int realm = MFA.Utilities.Tools.GetRealmNumber();
            string srealm = realm.ToString();
            string newCertExpiration = "";
            string newCertData = srealm + ":" + certificate.SerialNumber + ":" + MFA.Utilities.Tools.GetDatePart(DateTime.Parse(certificate.GetExpirationDateString())).ToShortDateString();

            // With multiple certificates per realm allowed, the new entry is simply appended.
            // Otherwise the entries of this realm are replaced.
            if (MFA.Utilities.Tools.ReadBooleanAppSettings("NotificationMultipleCertsPerRealm", false)) {
                newCertExpiration = this.CertExpiration + newCertData + ",";
            } else {
                // REMOVE historical certs from the same realm
                var replaced = false;
                foreach (var itemInList in this.CertExpiration.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                    // Matching on "realm:" keeps realm 1 from also matching realm 10. Example for
                    // realm 1 with list "1:AA:d1,2:BB:d2,1:CC:d3,": the first realm-1 entry
                    // becomes the new certificate and the later one is dropped, giving
                    // "1:NEW:dn,2:BB:d2,".
                    if (itemInList.StartsWith(srealm + ":")) {
                        if (!replaced) {
                            newCertExpiration = newCertExpiration + newCertData + ",";
                            replaced = true;
                        }
                        else {
                            continue;
                        }
                    } else {
                        newCertExpiration = newCertExpiration + itemInList + ",";
                    }
                }
                // The replaced flag is here to ensure certificate data is appended after removing the historical cert(s)
                if (!replaced) {
                    // No entry for this realm existed, so the new one is added at the end.
                    newCertExpiration = newCertExpiration + newCertData + ",";
                }
            }
            this.CertExpiration = newCertExpiration;
        }

        /// <summary>
        /// Encrypts before saving, matching the decryption in GetProfileProperties.
        /// </summary>
        public void SetProfileiOSDevices() {
            this.SetProfileProperty("iOSDevices", MFA.Utilities.Encryption.EncryptString2(this._iOSDevices.ToString()));
        }

        /// <summary>
        /// This assumes the field already has data and will just overwrite this data
        /// </summary>
        public void SetProfileOATHSeed(bool wipe = false) {
            // wipe blanks the stored seed but leaves _oathSeed in memory unchanged.
            if (wipe == true) {
                this.SetProfileProperty("OATHSeed", "");
            } else {
                // A new seed is generated and saved only when the current one is empty or not 32
                // characters long, or when OneTimeOATHProvision forces a fresh seed on every call.
                if (string.IsNullOrEmpty(_oathSeed) || _oathSeed.Length != 32 || MFA.Utilities.Tools.ReadBooleanAppSettings("OneTimeOATHProvision", false)) {
                    _oathSeed = this.GenerateRandomOATHSeed();
                    this.SetProfileProperty("OATHSeed", _oathSeed);
                }
            }
        }

        public string GenerateRandomOATHSeed() {
            return global::NorsaNo.OTP.OTPManager.RandomSeedKey();
        }

        /// <summary>
        /// Compares against the value fetched straight from the provider, not the cached profile
        /// value, so it sees the stored seed.
        /// </summary>
        public bool ExistProfileOATHSeed(string oathSeed) {
            return this.GetPropertyValueFromProvider("OATHSeed").Equals(oathSeed);
        }

        /// <summary>
        /// Returns true when every seed in oathTokens is among the profile's stored OATHToken
        /// entries for this UserKey. An empty dictionary therefore returns true. It reads
        /// HttpContext.Current.Profile without swapping the request user.
        /// </summary>
        public bool ExistProfileOATHTokens(Dictionary<string, IOATHToken> oathTokens) {
            // 1. Verify the property exists and is an array
            // 2. Check to see if there are any OATH tokens the user has NOT been using
            var propertyFound = false;
            var currentOATHToken = HttpContext.Current.Profile.GetPropertyValue("OATHToken");
            Type type = currentOATHToken.GetType();
            // The property must be a one-dimensional array of a reference type. Anything else
            // returns false before any parsing.
            if ((!type.IsArray) || type.GetElementType().IsValueType || type.GetArrayRank() != 1) {
                return false;
            }

            List<string> profileOATHTokens = new List<string>();
            try {
                if (currentOATHToken is object[]) {
                    var objects = (Object[])currentOATHToken;
                    for (int i = 0; i < objects.Length; i++) {
                        try {
                            IOATHToken tempToken = null;
                            // Entries are either binary-serialized tokens or strings unwrapped
                            // with the user id and then read as JSON. An entry that fails to parse
                            // is skipped rather than ending the check.
                            if (objects[i].GetType().Name.ToLower() == "byte[]") {
                                tempToken = (IOATHToken)MFA.Utilities.ByteArrayHelper.ByteArrayToObject((byte[])objects[i]);
                            } else {
                                tempToken = Newtonsoft.Json.JsonConvert.DeserializeObject<global::NorsaNo.OTP.OATHToken>(MFA.Utilities.Encryption.ParseSAData(this.UserID, (string)objects[i]));
                            }

                            // Tokens stored for a different user key, compared without regard to
                            // case, are ignored.
                            if (tempToken.UserID.Equals(this.UserKey, StringComparison.InvariantCultureIgnoreCase)) {
                                profileOATHTokens.Add(tempToken.OATH);
                            }
                        } catch {
                        }
                    }
                }

                propertyFound = !oathTokens.Any(currToken => !profileOATHTokens.Contains(currToken.Value.OATH));
            } catch (Exception ex) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.ExistProfileOATHTokens - Exception:  " + ex.Message.ToString(), MFA.Utilities.Logging.LOGERROR);
            }
            return propertyFound;
        }

        /// <summary>
        /// Builds a one-property collection and asks that property's own provider, or the default
        /// provider, for it. This skips any value the profile object has already cached.
        /// </summary>
        private object GetPropertyValueFromProvider(string propertyName) {
            var settings = new SettingsPropertyCollection();
            var spc = System.Web.Profile.ProfileBase.Properties[propertyName];
            settings.Add(spc);

            var provider = System.Web.Profile.ProfileManager.Providers[spc.Provider?.Name] ?? System.Web.Profile.ProfileManager.Provider;

            var settingsProps = provider.GetPropertyValues(System.Web.HttpContext.Current.Profile.Context, settings);
            return settingsProps[propertyName].PropertyValue;
        }

        /// <summary>
        /// Writes and saves one property under _userID's principal, marks the user registered, then
        /// restores the request user. Exceptions are logged and rethrown to the caller.
        /// </summary>
        private void SetProfileProperty(string propertyName, string propertyValue) {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileProperty" + propertyName, MFA.Utilities.Logging.LOGDEBUG);

            var currentContextPrincipal = _principal;
            _principal = new GenericPrincipal(new GenericIdentity(_userID), new string[] { "dummy" });
            var currentPrincipal = HttpContext.Current.User;
            HttpContext.Current.User = _principal;
            try {
                // Save runs straight after each set, so each call costs one store round trip.
                HttpContext.Current.Profile.SetPropertyValue(propertyName, propertyValue);
                HttpContext.Current.Profile.Save();
                _isRegistered = true;
                _principal = currentContextPrincipal;
                HttpContext.Current.User = currentPrincipal;
            } catch (Exception e) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileProperty" + propertyName + " - Exception:  " + e.Message, MFA.Utilities.Logging.LOGERROR);
                throw;
            }
        }

        /// <summary>
        /// This method should save all the basic information we pull out via <strong>GetProfileProperties</strong>. We do NOT want to save all data in this method as some columns are stored encrypted in the database and we shouldn't be re-encrypting all these fields each time this method is called
        /// </summary>
        public void SetProfileProperties() {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileProperties", MFA.Utilities.Logging.LOGDEBUG);

            // Swaps the request user to _userID so the writes below land in that account's
            // profile.
            var currentContextPrincipal = _principal;
            _principal = new GenericPrincipal(new GenericIdentity(_userID), new string[] { "dummy" });
            var currentPrincipal = HttpContext.Current.User;
            HttpContext.Current.User = _principal;
            try {

                var lastName = (string)HttpContext.Current.Profile.GetPropertyValue("LastName");

                // Each email, phone, question set and PIN is written only if the environment
                // enables it. Values for disabled fields stay in memory.
                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.Email1Enabled != Utilities.MFAEnums.RegistrationEmailType.Disabled) {
                    HttpContext.Current.Profile.SetPropertyValue("Email1", _email1);
                }
                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.Email2Enabled != Utilities.MFAEnums.RegistrationEmailType.Disabled) {
                    HttpContext.Current.Profile.SetPropertyValue("Email2", _email2);
                }
                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.Email3Enabled != Utilities.MFAEnums.RegistrationEmailType.Disabled) {
                    HttpContext.Current.Profile.SetPropertyValue("Email3", _email3);
                }
                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.Email4Enabled != Utilities.MFAEnums.RegistrationEmailType.Disabled) {
                    HttpContext.Current.Profile.SetPropertyValue("Email4", _email4);
                }

                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.Phone1Enabled != Utilities.MFAEnums.RegistrationPhoneType.Disabled) {
                    HttpContext.Current.Profile.SetPropertyValue("Phone1", _phone1);
                }
                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.Phone2Enabled != Utilities.MFAEnums.RegistrationPhoneType.Disabled) {
                    HttpContext.Current.Profile.SetPropertyValue("Phone2", _phone2);
                }
                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.Phone3Enabled != Utilities.MFAEnums.RegistrationPhoneType.Disabled) {
                    HttpContext.Current.Profile.SetPropertyValue("Phone3", _phone3);
                }
                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.Phone4Enabled != Utilities.MFAEnums.RegistrationPhoneType.Disabled) {
                    HttpContext.Current.Profile.SetPropertyValue("Phone4", _phone4);
                }

                // Writes the three current question and answer fields as they are. These are the
                // fields SetProfilePropertiesFull replaces with the joined lists.
                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.KnowledgeBaseEnabled == true) {
                    HttpContext.Current.Profile.SetPropertyValue("kbq1", _kbq1);
                    HttpContext.Current.Profile.SetPropertyValue("kbq2", _kbq2);
                    HttpContext.Current.Profile.SetPropertyValue("kbq3", _kbq3);
                    HttpContext.Current.Profile.SetPropertyValue("kba1", _kba1);
                    HttpContext.Current.Profile.SetPropertyValue("kba2", _kba2);
                    HttpContext.Current.Profile.SetPropertyValue("kba3", _kba3);
                }

                if (global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.PINEnabled == true) {
                    HttpContext.Current.Profile.SetPropertyValue("pinHash", _pinHash);
                }

                // One Save covers all the writes above. Success marks the user registered and
                // restores the request user.
                HttpContext.Current.Profile.Save();
                _isRegistered = true;
                _principal = currentContextPrincipal;
                HttpContext.Current.User = currentPrincipal;
            } catch (Exception e) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileProperties - Exception:  " + e.Message, MFA.Utilities.Logging.LOGERROR);
                throw;
            }
        }

        /// <summary>
        /// Writes every field, including names, aux ids and extension properties, in one save.
        /// kbq2/kba2 get the full ';'-joined lists and kbq3/kba3 the help-desk pair. KbqList,
        /// KbaList and ExtProperties must already be loaded by GetProfileProperties, because null
        /// values make the joins or the loop throw.
        /// </summary>
        public void SetProfilePropertiesFull() {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfilePropertiesFull", MFA.Utilities.Logging.LOGDEBUG);

            var currentContextPrincipal = _principal;
            _principal = new GenericPrincipal(new GenericIdentity(_userID), new string[] { "dummy" });
            var currentPrincipal = HttpContext.Current.User;
            HttpContext.Current.User = _principal;
            try {
                HttpContext.Current.Profile.SetPropertyValue("FirstName", _firstName);
                HttpContext.Current.Profile.SetPropertyValue("LastName", _lastName);
                HttpContext.Current.Profile.SetPropertyValue("Email1", _email1);
                HttpContext.Current.Profile.SetPropertyValue("Email2", _email2);
                HttpContext.Current.Profile.SetPropertyValue("Email3", _email3);
                HttpContext.Current.Profile.SetPropertyValue("Email4", _email4);
                HttpContext.Current.Profile.SetPropertyValue("Phone1", _phone1);
                HttpContext.Current.Profile.SetPropertyValue("Phone2", _phone2);
                HttpContext.Current.Profile.SetPropertyValue("Phone3", _phone3);
                HttpContext.Current.Profile.SetPropertyValue("Phone4", _phone4);
                HttpContext.Current.Profile.SetPropertyValue("AuxID1", _auxID1);
                HttpContext.Current.Profile.SetPropertyValue("AuxID2", _auxID2);
                HttpContext.Current.Profile.SetPropertyValue("AuxID3", _auxID3);
                HttpContext.Current.Profile.SetPropertyValue("AuxID4", _auxID4);
                HttpContext.Current.Profile.SetPropertyValue("AuxID5", _auxID5);
                HttpContext.Current.Profile.SetPropertyValue("AuxID6", _auxID6);
                HttpContext.Current.Profile.SetPropertyValue("AuxID7", _auxID7);
                HttpContext.Current.Profile.SetPropertyValue("AuxID8", _auxID8);
                HttpContext.Current.Profile.SetPropertyValue("AuxID9", _auxID9);
                HttpContext.Current.Profile.SetPropertyValue("AuxID10", _auxID10);
                HttpContext.Current.Profile.SetPropertyValue("kbq1", _kbq1);
                // Joining KbqList back with ';' restores the stored list format that
                // GetProfileProperties splits.
                HttpContext.Current.Profile.SetPropertyValue("kbq2", string.Join(";", this.KbqList));
                HttpContext.Current.Profile.SetPropertyValue("kbq3", this.HelpDeskKbq);
                HttpContext.Current.Profile.SetPropertyValue("kba1", _kba1);
                HttpContext.Current.Profile.SetPropertyValue("kba2", string.Join(";", this.KbaList));
                HttpContext.Current.Profile.SetPropertyValue("kba3", this.HelpDeskKba);
                HttpContext.Current.Profile.SetPropertyValue("pinHash", _pinHash);
                foreach (var ep in this.ExtProperties) {
                    HttpContext.Current.Profile.SetPropertyValue(ep.Key, ep.Value);
                }
                HttpContext.Current.Profile.Save();
                _principal = currentContextPrincipal;
                HttpContext.Current.User = currentPrincipal;
            } catch (Exception e) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfilePropertiesFull - Exception:  " + e.Message, MFA.Utilities.Logging.LOGERROR);
                throw;
            }
        }

        /// <summary>
        /// Saves the in-memory fingerprint set, including entries replaced by VerifyFingerprint,
        /// under UserKey.
        /// </summary>
        public void SetProfileFingerprints() {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileFingerprints", MFA.Utilities.Logging.LOGDEBUG);

            var currentContextPrincipal = _principal;
            _principal = new GenericPrincipal(new GenericIdentity(_userID), new string[] { "dummy" });
            var currentPrincipal = HttpContext.Current.User;
            HttpContext.Current.User = _principal;
            try {
                global::NorsaNo.DFP.FPManager.SetFPs(this.UserKey, this.Fingerprints, true);
                _isRegistered = true;
                _principal = currentContextPrincipal;
                HttpContext.Current.User = currentPrincipal;
            } catch (Exception e) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.SetProfileFingerprints - Exception:  " + e.Message.ToString(), MFA.Utilities.Logging.LOGERROR);
                throw;
            }
        }

        /// <summary>
        /// Clears stored fingerprints through the manager, then empties and drops the in-memory
        /// set. The next read of Fingerprints reloads from storage.
        /// </summary>
        public void ClearProfileFingerprints() {
            MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.ClearProfileFingerprints", MFA.Utilities.Logging.LOGDEBUG);

            var currentContextPrincipal = _principal;
            _principal = new GenericPrincipal(new GenericIdentity(_userID), new string[] { "dummy" });
            var currentPrincipal = HttpContext.Current.User;
            HttpContext.Current.User = _principal;
            try {
                global::NorsaNo.DFP.FPManager.ClearFPs(true);
                if (this.Fingerprints != null)
                    this.Fingerprints.Clear();
                this.Fingerprints = null;
                _isRegistered = true;
                _principal = currentContextPrincipal;
                HttpContext.Current.User = currentPrincipal;
            } catch (Exception e) {
                MFA.Utilities.Logging.LogMsg("MFA.WebControls.ContextUser.ClearProfileFingerprints - Exception:  " + e.Message.ToString(), MFA.Utilities.Logging.LOGERROR);
                throw;
            }
        }

        /// <summary>
        /// In-memory removal only, made permanent by SetProfileFingerprints.
        /// </summary>
        public void RemoveFp(string removeFpId) {
            global::NorsaNo.DFP.FPManager.RemoveFP(this.Fingerprints, removeFpId);
        }

        /// <summary>
        /// Does nothing when no current fingerprint was built.
        /// </summary>
        public void AddCurrentFingerPrint() {
            if (this.CurrentFingerprint != null) global::NorsaNo.DFP.FPManager.AddFP(this.Fingerprints, this.CurrentFingerprint);
        }

        /// <summary>
        /// Uses the membership user name when an account is loaded, otherwise UserKey.
        /// </summary>
        public void SetProfileVIPCredentials() {
            global::NorsaNo.Integration.SymantecVIP.VIPManager.SetVIPCredentials(_membershipUser != null ? _membershipUser.UserName : this.UserKey, this.VIPCredentials);
        }

        public void GetBehaveBioProfile() {
            global::NorsaNo.Integration.BehavioSec.BehaveBioManager.GetBehaveBioProfile();
        }

        /// <summary>
        /// Requires the cached MembershipUser, whose last password change date is passed to the
        /// scoring call.
        /// </summary>
        public IBehaveBioResults GetAllBehaveBioScores(string clientJson, string userAgent, string userHostAddress, string sessionData = "") {
            return global::NorsaNo.Integration.BehavioSec.BehaveBioManager.GetAllScores(_behaveBioProfile, _membershipUser.LastPasswordChangedDate, clientJson, userAgent, userHostAddress, sessionData);
        }

        /// <summary>
        /// Acts on the profile fetched during GetProfileProperties.
        /// </summary>
        public int ResetBehaveBioData(string fieldName, string fieldType, string deviceType) {
            return global::NorsaNo.Integration.BehavioSec.BehaveBioManager.ResetBBData(_behaveBioProfile, fieldName, fieldType, deviceType);
        }

        /// <summary>
        /// Expands placeholders in the given template, or in the CustomToken setting when input is
        /// empty. Example: "{UserID}-{AuxID1}" for user "u1" with AuxID1 "42" gives "u1-42". A null
        /// field value simply removes its placeholder.
        /// </summary>
        public string GetCustomToken(string input = "") {

            var resultValue = input;
            if (string.IsNullOrEmpty(resultValue)) {
                resultValue = MFA.Utilities.Tools.ReadAppSettings("CustomToken", "");
            }

            // Replacing {AuxID1} first does not damage {AuxID10}, because there the '1' is
            // followed by '0', not '}'.
            resultValue = resultValue.Replace("{AuxID1}", this.AuxID1);
            resultValue = resultValue.Replace("{AuxID2}", this.AuxID2);
            resultValue = resultValue.Replace("{AuxID3}", this.AuxID3);
            resultValue = resultValue.Replace("{AuxID4}", this.AuxID4);
            resultValue = resultValue.Replace("{AuxID5}", this.AuxID5);
            resultValue = resultValue.Replace("{AuxID6}", this.AuxID6);
            resultValue = resultValue.Replace("{AuxID7}", this.AuxID7);
            resultValue = resultValue.Replace("{AuxID8}", this.AuxID8);
            resultValue = resultValue.Replace("{AuxID9}", this.AuxID9);
            resultValue = resultValue.Replace("{AuxID10}", this.AuxID10);
            resultValue = resultValue.Replace("{UserID}", this.UserID);
            resultValue = resultValue.Replace("{Password}", this.Password);
            resultValue = resultValue.Replace("{FirstName}", this.FirstName);
            resultValue = resultValue.Replace("{LastName}", this.LastName);
            resultValue = resultValue.Replace("{Email1}", this.Email1);
            resultValue = resultValue.Replace("{Email2}", this.Email2);
            resultValue = resultValue.Replace("{Email3}", this.Email3);
            resultValue = resultValue.Replace("{Email4}", this.Email4);
            resultValue = resultValue.Replace("{Phone1}", this.Phone1);
            resultValue = resultValue.Replace("{Phone2}", this.Phone2);
            resultValue = resultValue.Replace("{Phone3}", this.Phone3);
            resultValue = resultValue.Replace("{Phone4}", this.Phone4);
            // Groups joins with ',' and FullGroups with ';', because full names contain commas.
            resultValue = resultValue.Replace("{Groups}", String.Join(",", this.Groups));
            resultValue = resultValue.Replace("{FullGroups}", String.Join(";", this.FullGroups));
            return resultValue;
        }

        /// <summary>
        /// DateTime is when the multifactor attempt was invoked, string is the type of attempt (provider type)
        /// </summary>
        public Dictionary<DateTime, string> MultiFactorAttempts { get { return _multiFactorAttempts; } set { _multiFactorAttempts = value; } }

        /// <summary>
        /// Counts attempts inside the last MultiFactorThrottleInterval minutes, using UTC to match
        /// the stored keys. Example: with a 15-minute interval, attempts 20, 10 and 2 minutes ago
        /// count as 2.
        /// </summary>
        public int GetMultiFactorAttemptCount() {
            DateTime dateWindow = DateTime.UtcNow.AddMinutes(-1 * global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleInterval);
            return _multiFactorAttempts.Count(x => x.Key > dateWindow);
        }

        /// <summary>
        /// Reports whether throttling is on and the window count has reached
        /// MultiFactorThrottleCount. When LockAD equals 1 it also locks the account, which on
        /// success clears the attempt log.
        /// </summary>
        public bool MultiFactorLimitReached() {
            bool limitReached = global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleEnabled && (GetMultiFactorAttemptCount() >= global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleCount);
            if (limitReached && global::NorsaNo.Environment.ApplianceEnvironment.LockAD == 1) {
                this.LockUser();
            }
            return limitReached;
        }

        /// <summary>
        /// Adds an attempt and saves the log. The log is limited to 99 entries.
        /// </summary>
        public void AddMultiFactorAttempt(string authType) {
            if (global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleEnabled) {
                // At exactly 99 entries the oldest is dropped to make room. A log loaded with more
                // than 99 entries loses one per call and gains none, because the check below then
                // fails.
                if (_multiFactorAttempts.Count >= 99) {
                    _multiFactorAttempts.Remove(_multiFactorAttempts.Keys.Min());
                }
                if (_multiFactorAttempts.Count < 99) {
                    _multiFactorAttempts.Add(DateTime.UtcNow, authType);
                    // Written in round-trip "o" format so GetProfileProperties can parse the
                    // timestamps back with their UTC kind.
                    var sMultiFactorAttempts = string.Join(";", _multiFactorAttempts.Select(kv => kv.Key.ToString("o") + "," + kv.Value).ToArray());
                    this.SetMultiFactorAttempts(sMultiFactorAttempts);
                }
            }
        }

        /// <summary>
        /// Empties the log in memory and in storage, but only while throttling is enabled.
        /// </summary>
        public void ClearMultiFactorAttempts() {
            if (global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleEnabled) {
                _multiFactorAttempts.Clear();
                this.SetMultiFactorAttempts("");
            }
        }

        public void SetMultiFactorAttempts(string attemptValue) {
            MFA.Utilities.Logging.LogMsg(string.Format("{0}.SetMultiFactorAttempts: Setting multi-factor attempts - {1} to {2}", LOGMSG, attemptValue, global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleField), MFA.Utilities.Logging.LOGAUDIT);

            // A throttle field named "session" (any case) means the log lives only in this object,
            // so nothing is written to the profile.
            if (!global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleField.ToLower().Equals("session")) {
                this.SetProfileProperty(global::NorsaNo.Environment.ApplianceEnvironment.MultiFactorThrottleField, attemptValue);
            }
        }

        #endregion Properties
        #region Members
        private string _userID;

        private string _auxID1;
        private string _auxID2;
        private string _auxID3;
        private string _auxID4;
        private string _auxID5;
        private string _auxID6;
        private string _auxID7;
        private string _auxID8;
        private string _auxID9;
        private string _auxID10;

        private string _firstName;
        private string _lastName;
        private string _email1;
        private string _email2;
        private string _email3;
        private string _email4;

        private string _selectedEmail;
        private string _selectedEmailType;
        private string _phone1;
        private string _phone2;
        private string _phone3;
        private string _phone4;
        private string _selectedNumber;
        private string _selectedHelpDesk;
        private string _selectedHelpDeskPhone;
        private string _numberProfiles;
        private string _kbq1;
        private string _kbq2;
        private string _kbq3;
        private string _kba1;
        private string _kba2;
        private string _kba3;
        private string _helpdeskEmail;
        private string _helpdeskEmail2;
        private string _helpdeskPhone;
        private string _helpdeskPhone2;
        private string _imageURL;
        private string _language;
        private string _password;
        private string _tempPassword;
        private string _cri;
        private string _pinHash;
        private string _salt;
        private string _oathSeed;
        private string _profileUserKey;

        private DateTime _certResetDate;
        private DateTime _mobileResetDate;
        private DateTime _extSyncPwdDate;
        private Int16 _certCount;
        private Int16 _mobileCount;
        private string _certSerialNumber;
        private string _iOSDevices;
        private string _certExpiration;
        private bool _hasExpiredCertificate;

        private string _returnSessionInfo;

        /// <summary>
        /// Filled lazily by the Fingerprints getter. Setting it to null makes the next read reload
        /// from storage.
        /// </summary>
        private Dictionary<string, IFingerprint> _fingerprints;

        private Dictionary<string, IPushNotificationToken> _pushNotificationTokens;
        /// <summary>
        /// Backing store for OATHTokens, loaded lazily by UserKey.
        /// </summary>
        private Dictionary<string, IOATHToken> _oathSeedDic;

        /// <summary>
        /// Kept sorted with InvariantCultureIgnoreCase by GetProfileProperties for binary search.
        /// For ';' lists it holds common names only.
        /// </summary>
        private string[] _groups;
        private string[] _fullgroups;

        private RegistrationMethod _currentRegistrationMethod;
        private RegistrationMethod _registrationMethods;

        // Is the user registered - yes or no
        private bool? _isRegistered = null;

        private bool _isBrowserRegistered;

        /// <summary>
        /// Only saved and restored around profile swaps. It starts as null in the constructor.
        /// </summary>
        private IPrincipal _principal;

        private MembershipUser _membershipUser;

        /// <summary>
        /// Set by GetUserBase and read through Status. GetUser returns it as an integer.
        /// </summary>
        private ContextUserStatus _status;

        private IBehaveBio _behaveBioProfile;
        /// <summary>
        /// Null until GetProfileProperties creates it. The count, add and clear methods use it
        /// without a null check, so they need the profile loaded first.
        /// </summary>
        private Dictionary<DateTime, string> _multiFactorAttempts;
        private const String LOGMSG = "MFA.WebControls.ContextUser";

        private List<IAccessHistory> _accessHistories;

        #endregion Members

    }
}

/*
 * Runs the registration steps of a login state machine. Each class is one step whose handler reads
 * the result the browser reports and gives the machine its next step through StateMachine.Next.
 * X509 registration goes from request to install. Each of those has a ManualLoad variant, reached
 * when the browser component is reported missing on the first attempt; a second miss, or any
 * failure code, ends in an X509 security-violation state chosen by the configured product type.
 * Register_User picks the first registration step from the machine's allowed tokens. The UBC step
 * counts a new mobile credential, and the fingerprint step writes an encrypted cookie and finishes
 * inside Initialize.
 */
using System;
using System.Configuration;
using System.Web;
using MFA.Utilities;
using NorsaNo.Environment;

namespace MFA.WebControls.FoundationClasses
{
    #region Register X509
    /// <summary>
    /// First X509 step: it waits for the browser's certificate-enrollment outcome and routes to
    /// install, a manual-load retry or a violation.
    /// </summary>
    [Serializable]
    public class Register_X509_Browser_Request
        : Register_X509_Browser_Base
    {
        public Register_X509_Browser_Request()
            : base(MFAEnums.UserState.Register_X509_Browser_Request)
        {
            // _stateName prefixes the exception log text in OnResultAction, so each subclass sets
            // its own.
            _stateName = "Register_X509_Browser_Request";

            Logging.LogExtendedMsg(27100, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "To initiate X509 CSR request.");
        }

        /// <summary>
        /// Three outcomes. If the component is present and the result is Approved, the install step
        /// follows. If it is present with any other code, a violation follows, carrying this
        /// state's _id and that code. If it is absent, the manual-load request step follows.
        /// </summary>
        protected override void OnResultAction(object o, ResultArgs args)
        {
            try
            {
                // The component flag is checked before Result, so when the component is missing
                // the result code is not inspected and the manual retry path is taken.
                if (args.IsActiveXInstalled)
                {
                    if (args.Result == (int)MFAEnums.CertEnrollResult.Approved)
                    {
                        Logging.LogExtendedMsg(27110, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "Valid CSR and get approved PKCS response to install");

                        // Only the Cookie_and_X509_Key token setting selects the Keygen install
                        // step, which inherits Register_X509_Browser_Install's result handling but
                        // runs under its own UserState.
                        if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.Cookie_and_X509_Key)
                            ((StateMachine)o).Next(new Register_X509_Browser_Install_Keygen());
                        else
                            ((StateMachine)o).Next(new Register_X509_Browser_Install());
                    }
                    else
                    {
                        // The raw numeric code is appended so the failing enrollment result can be
                        // read from the log.
                        Logging.LogExtendedMsg(27120, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "Request failed: " + args.Result);

                        // The NorsaNo product type gets the continue variant of the violation,
                        // which moves on to Success on the next result. Other products get the
                        // plain X509 violation.
                        if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.NorsaNo)
                            ((StateMachine)o).Next(new SecurityViolation_X509_Continue(_id, args.Result));
                        else
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result));
                    }
                }
                else
                {
                    Logging.LogExtendedMsg(27130, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "ActiveX/Java-plugin component is not installed or loaded correctly. To initiate the installation or reload it.");

                    ((StateMachine)o).Next(new Register_X509_Browser_Request_ManualLoad());
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
            }
            catch (System.Exception ex)
            {
                Logging.LogExtendedMsg(27101, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 27101);
                throw ex;
            }
        }
    }

    /// <summary>
    /// Second chance after the component was reported missing. Unlike the first request, another
    /// missing component does not retry again but goes straight to a violation.
    /// </summary>
    [Serializable]
    public class Register_X509_Browser_Request_ManualLoad
        : Register_X509_Browser_Base
    {
        public Register_X509_Browser_Request_ManualLoad()
            : base(MFAEnums.UserState.Register_X509_Browser_Request_ManualLoad)
        {
            _stateName = "Register_X509_Browser_Request_ManualLoad";

            Logging.LogExtendedMsg(27200, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "To initiate X509 CSR request manually.");
        }

        protected override void OnResultAction(object o, ResultArgs args)
        {
            try
            {
                if (args.IsActiveXInstalled)
                {
                    // Approval always leads to the plain install step here, whatever the token
                    // setting, because the Keygen choice is made only in
                    // Register_X509_Browser_Request.
                    if (args.Result == (int)MFAEnums.CertEnrollResult.Approved)
                    {
                        Logging.LogExtendedMsg(27210, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "Valid CSR and get approved PKCS response to install manually");

                        ((StateMachine)o).Next(new Register_X509_Browser_Install());
                    }
                    else
                    {
                        Logging.LogExtendedMsg(27220, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "Manually request failed: " + args.Result);

                        if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.NorsaNo)
                            ((StateMachine)o).Next(new SecurityViolation_X509_Continue(_id, args.Result));
                        else
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result));
                    }
                }
                else
                {
                    // With no component loaded, args.Result is still passed on to the violation,
                    // so the recorded code is whatever value the result arguments carried.
                    Logging.LogExtendedMsg(27230, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "ActiveX/Java-plugin component is not installed or loaded correctly.");

                    if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.NorsaNo)
                        ((StateMachine)o).Next(new SecurityViolation_X509_Continue(_id, args.Result));
                    else
                        ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result));
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
            }
            catch (System.Exception ex)
            {
                Logging.LogExtendedMsg(27201, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 27201);
                throw ex;
            }
        }
    }

    /// <summary>
    /// Waits for the certificate-installation outcome, compared against CertInstallResult rather
    /// than the enrollment result codes used by the request steps.
    /// </summary>
    [Serializable]
    public class Register_X509_Browser_Install
        : Register_X509_Browser_Base
    {
        public Register_X509_Browser_Install()
            : base(MFAEnums.UserState.Register_X509_Browser_Install)
        {
            _stateName = "Register_X509_Browser_Install";

            Logging.LogExtendedMsg(27300, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "To install user's personal X509 certificate.");
        }

        /// <summary>
        /// Lets a subclass supply its own UserState. It sets no _stateName and writes no log entry,
        /// so the subclass must set _stateName itself, as Register_X509_Browser_Install_Keygen
        /// does.
        /// </summary>
        public Register_X509_Browser_Install(MFAEnums.UserState s)
            : base(s)
        {
        }

        protected override void OnResultAction(object o, ResultArgs args)
        {
            try
            {
                if (args.IsActiveXInstalled)
                {
                    // A successful install ends registration by moving to Success.
                    if (args.Result == (int)MFAEnums.CertInstallResult.Success)
                    {
                        Logging.LogExtendedMsg(27310, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "Install X509 certificate successfully.");

                        ((StateMachine)o).Next(new Success());
                    }
                    else
                    {
                        // The message text comes from the msgCertInstallFailed app setting. If
                        // that key is absent, AppSettings returns null, which concatenates as
                        // empty, and only ": " plus the code is logged.
                        Logging.LogExtendedMsg(27320, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgCertInstallFailed"] + ": " + args.Result);

                        if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.NorsaNo)
                            ((StateMachine)o).Next(new SecurityViolation_X509_Continue(_id, args.Result));
                        else
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result));
                    }
                }
                else
                {
                    // A missing component sends the flow to the manual-load install step rather
                    // than failing at once.
                    Logging.LogExtendedMsg(27330, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "To Install X509 certificate manually.");

                    ((StateMachine)o).Next(new Register_X509_Browser_Install_ManualLoad());
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
            }
            catch (System.Exception ex)
            {
                Logging.LogExtendedMsg(27301, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 27301);
                throw ex;
            }
        }
    }

    /// <summary>
    /// Adds no handler of its own: OnResultAction comes unchanged from
    /// Register_X509_Browser_Install. Only the UserState, the state name and the log text differ,
    /// and it reuses the same log id as the plain install constructor.
    /// </summary>
    [Serializable]
    public class Register_X509_Browser_Install_Keygen
        : Register_X509_Browser_Install
    {
        public Register_X509_Browser_Install_Keygen()
            : base(MFAEnums.UserState.Register_X509_Browser_Install_Keygen)
        {
            _stateName = "Register_X509_Browser_Install_Keygen";

            Logging.LogExtendedMsg(27300, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "To install user's personal X509 certificate through Keygen.");
        }
    }

    /// <summary>
    /// Last install attempt after the component was reported missing. Here a missing component ends
    /// in a violation instead of another retry.
    /// </summary>
    [Serializable]
    public class Register_X509_Browser_Install_ManualLoad
        : Register_X509_Browser_Base
    {
        public Register_X509_Browser_Install_ManualLoad()
            : base(MFAEnums.UserState.Register_X509_Browser_Install_ManualLoad)
        {
            _stateName = "Register_X509_Browser_Install_ManualLoad";

            Logging.LogExtendedMsg(27400, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "To install user's personal X509 certificate manually.");
        }

        protected override void OnResultAction(object o, ResultArgs args)
        {
            try
            {
                // Same success and failure mapping as Register_X509_Browser_Install; only the
                // missing-component branch differs.
                if (args.IsActiveXInstalled)
                {
                    if (args.Result == (int)MFAEnums.CertInstallResult.Success)
                    {
                        Logging.LogExtendedMsg(27410, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "Install X509 certificate successfully.");

                        ((StateMachine)o).Next(new Success());
                    }
                    else
                    {
                        Logging.LogExtendedMsg(27420, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgCertInstallFailed"] + ": " + args.Result);

                        if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.NorsaNo)
                            ((StateMachine)o).Next(new SecurityViolation_X509_Continue(_id, args.Result));
                        else
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result));
                    }
                }
                else
                {
                    // Both failure branches below choose the violation kind in the same way, by
                    // comparing the workflow product type with the NorsaNo enum value.
                    Logging.LogExtendedMsg(27430, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "ActiveX/Java-plugin component is not installed or loaded correctly. Installing X509 certificate failed.");

                    if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.NorsaNo)
                        ((StateMachine)o).Next(new SecurityViolation_X509_Continue(_id, args.Result));
                    else
                        ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result));
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
            }
            catch (System.Exception ex)
            {
                Logging.LogExtendedMsg(27401, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 27401);
                throw ex;
            }
        }
    }
    #endregion

    #region Register UBC
    /// <summary>
    /// Derives directly from State and overrides OnResult itself, so it has no component-installed
    /// check and reads only the result code.
    /// </summary>
    [Serializable]
    public class Register_UBC_Browser
        : State
    {
        #region Constructors
        public Register_UBC_Browser()
            : base(MFAEnums.UserState.Register_UBC_Browser)
        {
            _stateName = "Register_UBC_Browser";

            Logging.LogExtendedMsg(26100, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Start registering UBC Credential");
        }
        #endregion

        #region OnResult
        public override void OnResult(object o, ResultArgs args)
        {
            try
            {
                Logging.LogMsg(_stateName + ".OnResult: args = " + args.Result, Logging.LOGDEBUG, -1, -1, "", null, CurrentContext.CurrentUser.UserID);

                // The base handler runs first. If it throws, the catch logs and rethrows, and no
                // transition to Success or a violation happens.
                base.OnResult(o, args);

                // Approval is tested against CertEnrollResult.Approved, the same code the X509
                // request steps use.
                if (args.Result == (int)MFAEnums.CertEnrollResult.Approved)
                {
                    Logging.LogExtendedMsg(26110, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "Registerd UBC credential");

                    // && binds tighter than ||, so this reads (has token && expired) || !has
                    // token. The count rises unless the user holds an unexpired persistent token;
                    // for example, has=true and expired=false gives false, so nothing is counted.
                    if (CurrentContext.CurrentUser.HasPersistentToken && CurrentContext.CurrentUser.PersistentTokenExpired
                        || !CurrentContext.CurrentUser.HasPersistentToken)
                    {
                        // Increment first, then persist, so the saved profile value includes this
                        // newly registered credential.
                        CurrentContext.CurrentUser.MobileCount++;
                        CurrentContext.CurrentUser.SetProfileMobileCount();
                    }

                    ((StateMachine)o).Next(new Success());
                }
                else
                {
                    // On failure this step always uses the Continue violation, whatever the
                    // product type, so the next result moves on to Success.
                    Logging.LogExtendedMsg(26120, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "Failed during registration of UBC credential" + ": " + args.Result);
                    ((StateMachine)o).Next(new SecurityViolation_X509_Continue(_id, args.Result));
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
            }
            catch (System.Exception ex)
            {
                Logging.LogExtendedMsg(26101, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 27001, "", null, CurrentContext.CurrentUser.UserID);
                throw ex;
            }
        }
        #endregion
    }
    #endregion

    #region Register Fingerprint
    /// <summary>
    /// Does its work in Initialize and returns the next state directly instead of waiting for a
    /// browser result.
    /// </summary>
    public class Register_FingerPrint_Browser
        : State
    {
        #region Constructors
        public Register_FingerPrint_Browser()
            : base(MFAEnums.UserState.Register_FingerPrint_Browser)
        {
            _stateName = "Register_FingerPrint_Browser";

            Logging.LogExtendedMsg(26300, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Start registering DFP Credential");
        }
        #endregion

        #region Initialize
        /// <summary>
        /// Returns Success after the cookie step and the profile save. A ThreadAbortException
        /// yields Failure. Any other exception is logged and rethrown, so the caller gets the
        /// exception rather than the Failure assigned in the catch.
        /// </summary>
        public override State Initialize()
        {
            State next = null;

            try
            {
                // Kiosk machines get no persistent fingerprint: cookie handling and the profile
                // save are both skipped.
                if (CurrentContext.Machine.IsKiosk)
                {
                    next = new Success();
                    return next;
                }

                //  Set DFP cookie to client
                Logging.LogExtendedMsg(26310, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, _stateName + " - private mode - set DFP to data store");

                Logging.LogMsg(string.Format("{0} - private mode - set DFP to data store", _stateName),
                    Logging.LOGDEBUG, -1, 26310, "", null, CurrentContext.CurrentUser.UserID);

                // Trimming and lower-casing make keys that differ only in case or surrounding
                // spaces produce the same cookie name and content.
                string userKey = CurrentContext.CurrentUser.UserKey.Trim().ToLower();

                // Both name and prefix depend on the mobile flag, so mobile and desktop
                // fingerprint cookies are named apart and are cleared separately.
                string cookieName = Tools.FPCookieName(userKey, CurrentContext.IsMobileDevice);
                string cookieNamePrefix = Tools.FPCookieNamePrefix(CurrentContext.IsMobileDevice);

                // expire other fingerpriting cookie in case of "allow one device fingerpint cookie only".
                if (global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.AllowOneFPCookieOnly)
                {
                    // Every cookie from the request is checked. Any whose name starts with the
                    // fingerprint prefix (case-insensitive) but is not this user's exact cookie
                    // name gets expired.
                    foreach (var name in System.Web.HttpContext.Current.Request.Cookies.AllKeys)
                    {
                        var otherFPCookie = System.Web.HttpContext.Current.Request.Cookies[name];

                        if (otherFPCookie.Name.StartsWith(cookieNamePrefix, StringComparison.InvariantCultureIgnoreCase) && otherFPCookie.Name != cookieName)
                        {
                            // An expiry one day in the past with empty content makes the browser
                            // discard that cookie.
                            Tools.SetCookie(otherFPCookie, DateTime.Now.AddDays(-1), "");
                        }
                    }
                }

                // Lifetime in hours comes from the appliance fingerprint settings, with separate
                // values for mobile and desktop.
                var expireHours = CurrentContext.IsMobileDevice ? 
                    global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.MobileCookieExpireLength : 
                    global::NorsaNo.Environment.ApplianceEnvironment.Fingerprint.DesktopCookieExpireLength; 

                // A cookie is written only when a name was produced and a current fingerprint
                // exists. Otherwise the skip is only logged, and the profile fingerprints are
                // still saved below.
                if (cookieName != "" && CurrentContext.CurrentUser.CurrentFingerprint != null)
                {
                    // generate cookie content
                    string content = CurrentContext.CurrentUser.CurrentFingerprint.ID + "," + userKey;

                    // The plain content is "fingerprintId,userKey", for example ID 42 and key
                    // "user1" give "42,user1", and it is passed through Encryption.FormatSAData in
                    // the v2let format before being stored.
                    string cookieContent = Encryption.FormatSAData("", content, Encryption.DataVer.v2let);

                    // Local time plus the configured hours; for example, 720 hours puts expiry
                    // thirty days from now.
                    DateTime expires = DateTime.Now + TimeSpan.FromHours(expireHours);
                    HttpCookie cookie = new HttpCookie(cookieName);

                    Logging.LogMsg(string.Format("{0}.Initialize: deliver FP cookie for user '{1}': {2}, expiration : {3} ",
                        _stateName, userKey, cookieName, expires.ToString()), Logging.LOGDEBUG, -1, -1, "", null, CurrentContext.CurrentUser.UserID);

                    Tools.SetCookie(cookie, expires, cookieContent);
                }
                else
                {
                    Logging.LogMsg(string.Format("{0}.Initialize: not deliver FP cookie for user '{1}'.",
                        _stateName, userKey), Logging.LOGDEBUG, -1, -1, "", null, CurrentContext.CurrentUser.UserID);
                }

                // Runs whether or not a cookie was issued, as long as nothing above threw.
                CurrentContext.CurrentUser.SetProfileFingerprints();

                next = new Success();

            }
            catch (System.Threading.ThreadAbortException tae)
            {
                next = new Failure();
            }
            catch (System.Exception ex)
            {
                next = new Failure();

                Logging.LogExtendedMsg(26301, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 26301, "", null, CurrentContext.CurrentUser.UserID);
                throw ex;
            }

            return next;
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// Entry to registration after the user's text entry. It picks the first registration step from
    /// the machine settings.
    /// </summary>
    [Serializable]
    public class Register_User
        : State
    {
        #region Constructors
        public Register_User()
            : base(MFAEnums.UserState.Register_User)
        {
            _stateName = "Register_User";
        }
        #endregion

        #region OnTextEntry
        public override void OnTextEntry(object o, TextEntryArgs args)
        {
            try
            {
                Logging.LogExtendedMsg(26000, Logging.LOGINFO, args.User.UserID, "Registerd the user.");

                // Base handling runs before any transition is chosen.
                base.OnTextEntry(o, args);

                // ForceCallBack takes priority over both the kiosk flag and the token setting.
                if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ForceCallBack)
                {
                    //  Always go to call back registration 
                    ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                    return;
                }


                // Kiosk machines register no token and finish at once.
                if (CurrentContext.Machine.IsKiosk)
                {
                    // no token is needed
                    ((StateMachine)o).Next(new Success());
                    return;
                }


                // Maps the allowed-token setting to its first step: Cookie goes to cookie
                // registration, X509_Key to the X509 request step, and X509_Native and All share
                // one start step.
                switch (CurrentContext.Machine.FunctionalTokens)
                {
                    case MFAEnums.AllowedTokens.Cookie:
                        ((StateMachine)o).Next(new Register_Cookie_Browser());
                        break;

                    case MFAEnums.AllowedTokens.X509_Key:
                        ((StateMachine)o).Next(new Register_X509_Browser_Request());
                        break;

                    case MFAEnums.AllowedTokens.X509_Native:
                    case MFAEnums.AllowedTokens.All:
                        ((StateMachine)o).Next(new Register_X509_Browser_Start());
                        break;

                    case MFAEnums.AllowedTokens.None:
                        // None marks the machine as a kiosk before succeeding, so later checks of
                        // IsKiosk, such as in the fingerprint step, also skip token work.
                        CurrentContext.Machine.IsKiosk = true;
                        ((StateMachine)o).Next(new Success());
                        break;

                    // Any value without a case, including Cookie_and_X509_Key, ends in Failure.
                    default:
                        ((StateMachine)o).Next(new Failure());
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // Logs under args.User.UserID, the same user source used by the entry log above.
                Logging.LogExtendedMsg(26001, Logging.LOGERROR, args.User.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 26001, "", null, args.User.UserID);
                throw ex;
            }
        }
        #endregion
    }
}

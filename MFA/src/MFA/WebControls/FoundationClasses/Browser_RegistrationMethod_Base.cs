/*
 * Checks a user's second factor in the browser, whether a PIN, knowledge answers, a one-time
 * password or an accept/deny login request, and then decides where the state machine goes next. A
 * state receives entered text through OnTextEntry, which calls the subclass's
 * VerifyRegistrationMethod. On success, GetNextState picks the follow-on state from the machine's
 * functional tokens and the workflow GUI mode. On failure, the attempt is counted and either an
 * incorrect-attempt state or a security-violation state is handed to StateMachine.Next. The PIN,
 * KBA and OTP families each have a _Base class holding verification and failure routing, a
 * first-attempt state built with attempt 1, and an Incorrect_* state built with the running count;
 * the accept/deny family instead routes by the status of the outstanding login request.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState; 
using MFA.Utilities;

namespace MFA.WebControls.FoundationClasses
{
    /// <summary>
    /// Subclasses supply the check and the two failure states, while this class records failed
    /// attempts and chooses between the failure states.
    /// </summary>
    [Serializable]
    public abstract class Browser_RegistrationMethod_Base : AttemptState
    {
        /// <summary>
        /// Returns true when the factor is proven; implementations also log success or update the
        /// user's stored request status as a side effect.
        /// </summary>
        protected abstract bool VerifyRegistrationMethod(TextEntryArgs args);
        /// <summary>
        /// Builds the state for a failed attempt below the limit; the base VerificationFailed
        /// passes the user's current multi-factor attempt count.
        /// </summary>
        protected abstract State IncorrectState(int i);
        /// <summary>
        /// Builds the state used once the attempt limit is reached; the base VerificationFailed
        /// passes this state's own Attempts value rather than the stored count.
        /// </summary>
        protected abstract State IncorrectStateMaxAttempts(int i);

        /// <summary>
        /// s is the user state this instance represents and i is the attempt number handed to
        /// AttemptState; first-entry states pass 1 and Incorrect_* states pass the count they were
        /// created with.
        /// </summary>
        protected Browser_RegistrationMethod_Base(MFAEnums.UserState s, int i)
            : base(s, i)
        {
            // Each constructor in the chain overwrites _stateName, and because base constructors
            // run first, the most derived class's name is the one left in place and used in the
            // log messages below.
            _stateName = "Browser_RegistrationMethod_Base";
        }

        /// <summary>
        /// The three message properties default to empty; the PIN, KBA and OTP bases seal overrides
        /// that read appSettings, and SuccessMessage and FailedMessage feed the log entries.
        /// </summary>
        protected virtual string SuccessMessage
        {
            get { return string.Empty; }
        }

        protected virtual string FailedMessage
        {
            get { return string.Empty; }
        }

        protected virtual string FailedMaxMessage
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Registration method was verified; move on to next state
        /// </summary>
        /// <param name="o"></param>
        protected virtual void VerificationSuccess(Object o)
        {
            ((StateMachine)o).Next(GetNextState(o));
            
        }

        /// <summary>
        /// Picks the state that follows a successful verification, switching first on the machine's
        /// functional tokens and then on the workflow GUI mode, with the kiosk flag, product type
        /// and certificate-renewal setting deciding within a mode. For example, X509Cookie tokens
        /// in Default mode on a non-kiosk machine give Register_X509_Browser_Request.
        /// </summary>
        protected static State GetNextState(object o)
        {
            // Every arm of the switch, including each inner else, assigns s, so the method never
            // returns null; unknown token types end in Failure.
            State s = null;
            switch (CurrentContext.Machine.FunctionalTokens)
            {
                // PIN tokens in PIN or Default mode go on to device registration, unless the
                // machine is a kiosk in a TwoStep product, which succeeds at once.
                case MFAEnums.AllowedTokens.PIN:
                    if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PIN ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Default)
                    {
                        if (CurrentContext.Machine.IsKiosk && 
                            global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.TwoStep)
                        {
                            s = new Success();
                        }
                        else
                        {
                            s = new Register_iOSDeviceID_DB();
                        }
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Standard)
                    {
                        s = new Standard_Check_Password();
                    }
                    else
                    {
                        // Any GUI mode not handled above restarts the logon.
                        s = new Init_Logon();
                    }
                    break;

                // The four certificate-style tokens share one branch; the token value is checked
                // again inside it to choose between the two X509 registration entry points.
                case MFAEnums.AllowedTokens.X509:
                case MFAEnums.AllowedTokens.X509Browser:
                case MFAEnums.AllowedTokens.X509Cookie:
                case MFAEnums.AllowedTokens.Universal:
                    if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PIN ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Default)
                    {
                        if (CurrentContext.Machine.IsKiosk && 
                            global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.TwoStep)
                        {
                            s = new Success();
                        } 
                        else if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509Browser
                            || CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509Cookie)
                        {
                            // X509Browser and X509Cookie skip the start step and go straight to
                            // the certificate request, while X509 and Universal begin at
                            // Register_X509_Browser_Start.
                            s = new Register_X509_Browser_Request();
                        }
                        else
                        {
                            s = new Register_X509_Browser_Start();
                        }
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Certificate)
                    {
                        // In Certificate mode a new certificate is issued only when RenewCert is
                        // on; otherwise the user goes straight to Success.
                        if (global::NorsaNo.Environment.ApplianceEnvironment.Certificate.RenewCert)
                        {
                            // Unlike the PIN/Default arm above, only X509Browser jumps to the
                            // request here, so X509Cookie falls to the start state.
                            if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509Browser)
                            {
                                s = new Register_X509_Browser_Request();
                            }
                            else
                            {
                                s = new Register_X509_Browser_Start();
                            }
                        }
                        else
                        {
                            s = new Success();
                        }
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PIN_Certificate)
                    {
                        // PIN_Certificate mode checks the password through the X509-specific
                        // password state.
                        s = new X509_Check_Password();
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Standard)
                    {
                        s = new Standard_Check_Password();
                    }
                    else
                    {
                        s = new Init_Logon();
                    }
                    break;

                // For browser-cookie tokens, the kiosk flag alone leads to Success, without the
                // TwoStep product check used for PIN and X509 tokens.
                case MFAEnums.AllowedTokens.BrowserCookie:
                    if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PIN ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Default)
                    {
                        if (CurrentContext.Machine.IsKiosk)
                        {
                            s = new Success();
                        }
                        else
                        {
                            s = new Register_Cookie_Browser();
                        }
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Certificate)
                    {
                        if (CurrentContext.Machine.IsKiosk)
                        {
                            s = new Success();
                        }
                        else
                        {
                            // A non-kiosk machine in Certificate mode re-registers the cookie only
                            // when RenewCert is set.
                            if (global::NorsaNo.Environment.ApplianceEnvironment.Certificate.RenewCert)
                            {
                                s = new Register_Cookie_Browser();
                            }
                            else
                            {
                                s = new Success();
                            }
                        }
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PIN_Certificate ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Standard)
                    {
                        // PIN_Certificate and Standard modes share the cookie password check.
                        s = new Cookie_Check_Password();
                    }
                    else
                    {
                        s = new Init_Logon();
                    }
                    break;

                // This branch has the same layout as the browser-cookie branch, with the UBC
                // registration state and the zombie-cookie password check in place of the cookie
                // ones.
                case MFAEnums.AllowedTokens.BrowserZombieCookie:
                    if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PIN ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Default)
                    {
                        if (CurrentContext.Machine.IsKiosk)
                        {
                            s = new Success();
                        }
                        else
                        {
                            s = new Register_UBC_Browser();
                        }
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Certificate)
                    {
                        if (CurrentContext.Machine.IsKiosk)
                        {
                            s = new Success();
                        }
                        else
                        {
                            if (global::NorsaNo.Environment.ApplianceEnvironment.Certificate.RenewCert)
                            {
                                s = new Register_UBC_Browser();
                            }
                            else
                            {
                                s = new Success();
                            }
                        }
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PIN_Certificate ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Standard)
                    {
                        s = new ZombieCookie_Check_Password();
                    }
                    else
                    {
                        s = new Init_Logon();
                    }
                    break;

                // Fingerprint tokens accept more GUI modes in this first arm, including HTML,
                // FingerPrint and the value 999 compared as an int. In Certificate mode they
                // register without consulting RenewCert.
                case MFAEnums.AllowedTokens.FingerPrint:
                    if ((int)global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == 999 ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.HTML ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.FingerPrint ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PIN ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Default)
                    {
                        if (CurrentContext.Machine.IsKiosk)
                        {
                            s = new Success();
                        }
                        else
                        {
                            s = new Register_FingerPrint_Browser();
                        }
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Certificate)
                    {
                        if (CurrentContext.Machine.IsKiosk)
                        {
                            s = new Success();
                        }
                        else
                        {
                            s = new Register_FingerPrint_Browser();
                        }
                    }
                    else if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PIN_Certificate ||
                        global::NorsaNo.Environment.ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Standard)
                    {
                        s = new FingerPrint_Check_Password();
                    }
                    else
                    {
                        // Unlike the other token types, an unhandled GUI mode here ends in Failure
                        // instead of restarting the logon.
                        s = new Failure();
                    }
                    break;

                case MFAEnums.AllowedTokens.None:
                    // With no functional tokens, the kiosk password check follows whatever the GUI
                    // mode.
                    s = new Kiosk_Check_Password();
                    break;
                default:
                    s = new Failure();
                    break;
            }
            return s;
        }

        /// <summary>
        /// Registration method could not be verified 
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        protected virtual void VerificationFailed(Object o, TextEntryArgs args)
        {
            //if authentication via Universal SSO then the Current.Session.Attempts has incremented
            if(HttpContext.Current.Session != null && 
                HttpContext.Current.Session["ThrottleCounted"] != null && 
                HttpContext.Current.Session["ThrottleCounted"].ToString() == "true")
            {
                // Removing the flag means it suppresses counting for this one failure only; the
                // next failure is recorded normally.
                HttpContext.Current.Session.Remove("ThrottleCounted");
            }
            else
            {
                // Records the failure under the current registration method's name, and the
                // resulting GetMultiFactorAttemptCount drives the branch below. With MaxAttempt 3
                // and a count starting empty, the first two failures lead to IncorrectState(1) and
                // IncorrectState(2) and the third to IncorrectStateMaxAttempts. A MaxAttempt of
                // zero or less never reaches the limit.
                args.User.AddMultiFactorAttempt(args.User.CurrentRegistrationMethod.ToString());
            }

            // check max attempts
            if (args.MaxAttempt > 0 && args.User.GetMultiFactorAttemptCount() >= args.MaxAttempt)
            {
                ((StateMachine)o).Next(IncorrectStateMaxAttempts(Attempts));
            }
            else
            {
                ((StateMachine)o).Next(IncorrectState(args.User.GetMultiFactorAttemptCount())); 
            }
        }

        /// <summary>
        /// OnTextEntry will be called when text has been entered at a statemachine
        /// </summary>
        /// <param name="o"></param>
        public override void OnTextEntry(Object o, TextEntryArgs args)
        {
            // The base handler runs before verification, so whatever AttemptState does on text
            // entry happens first.
            base.OnTextEntry(o, args);

            // A ThreadAbortException, which ASP.NET raises when a response is ended or redirected,
            // is swallowed quietly; any other exception is logged under event 24101 and rethrown
            // to the caller.
            try
            {
                // Only one of the two handlers runs, and each hands the next state to the machine
                // through StateMachine.Next.
                if (VerifyRegistrationMethod(args))
                {
                    VerificationSuccess(o);
                }
                else
                {
                    VerificationFailed(o, args);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                //nothing to do
            }
            catch (Exception e)
            {
                // The error is logged twice: once as an extended message with the state name, and
                // once through the general log at Basic verbosity.
                Logging.LogExtendedMsg(24101, Logging.LOGERROR, args.User.UserID, _stateName + " - Exception error: " + e.Message);
                Logging.LogMsg(e.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 24101, "", null, args.User.UserID);
                throw (e);
            }
        }
    }

    /// <summary>
    /// The PIN family verifies the entered PIN and routes failures to
    /// Incorrect_Browser_RegistrationMethod_PIN or to the PIN attempt-limit violation. The class is
    /// not abstract, but its constructor is protected, so only derived states can create it.
    /// </summary>
    [Serializable]
    public class Browser_RegistrationMethod_PIN_Base : Browser_RegistrationMethod_Base
    {
        protected Browser_RegistrationMethod_PIN_Base(MFAEnums.UserState s, int i)
            : base(s, i)
        {
            _stateName = "Browser_RegistrationMethod_PIN_Base";
        }
        /// <summary>
        /// The override is sealed so every PIN state logs with the msgPIN* appSettings values; a
        /// missing key yields null.
        /// </summary>
        protected sealed override string SuccessMessage
        {
            get { return ConfigurationManager.AppSettings["msgPINSuccess"]; }
        }

        protected sealed override string FailedMessage
        {
            get { return ConfigurationManager.AppSettings["msgPINFailed"]; }
        }

        protected sealed override string FailedMaxMessage
        {
            get { return ConfigurationManager.AppSettings["msgPINMax"]; }
        }

        protected override bool VerifyRegistrationMethod(TextEntryArgs args)
        {
            // The entered text is checked as a PIN, with the appliance's IsOpenPIN setting passed
            // along. Only a successful check is logged here, as event 24100; failures are logged
            // when the Incorrect state is built.
            Boolean verified = args.User.VerifyPIN(args.Text, global::NorsaNo.Environment.ApplianceEnvironment.RegistrationMethod.IsOpenPIN);
            if (verified)
            {
                Logging.LogExtendedMsg(24100, Logging.LOGINFO, args.User.UserID, SuccessMessage);
            }
            return verified;
        }

        /// <summary>
        /// PIN registration method is not correct
        /// </summary>
        /// <param name="i">number of attempts</param>
        /// <returns></returns>
        protected override State IncorrectState(int i)
        {
            // The new state receives the attempt count and logs the failure while it is being
            // constructed.
            return new Incorrect_Browser_RegistrationMethod_PIN(i);
        }

        /// <summary>
        /// too many PIN registration method attempts
        /// </summary>
        /// <param name="i">number of attempts</param>
        /// <returns></returns>
        protected override State IncorrectStateMaxAttempts(int i)
        {
            return new SecurityViolation_ExceededMaxPINAttempts(i);
        }
    }

    [Serializable]
    public class Browser_RegistrationMethod_PIN : Browser_RegistrationMethod_PIN_Base
    {
        /// <summary>
        /// Entry state for PIN verification, starting at attempt 1.
        /// </summary>
        public Browser_RegistrationMethod_PIN()
            : base(MFAEnums.UserState.Browser_RegistrationMethod_PIN, 1)
        {
            _stateName = "Browser_RegistrationMethod_PIN";
        }
    }

    [Serializable]
    public class Incorrect_Browser_RegistrationMethod_PIN : Browser_RegistrationMethod_PIN_Base, IIncorrectBrowserRegistrationMethod
    {
        public Incorrect_Browser_RegistrationMethod_PIN(int i)
            : base(MFAEnums.UserState.Incorrect_Browser_RegistrationMethod_PIN, i)
        {
            _stateName = "Incorrect_Browser_RegistrationMethod_PIN";
            // Logs i - 1 as the attempt number, so a state created with a count of 2 reports
            // "attemps: 1". The user is read from CurrentContext rather than from the text-entry
            // arguments.
            Logging.LogExtendedMsg(24200, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, FailedMessage + ", attemps: " + (i - 1));
        }

    }

    /// <summary>
    /// The knowledge-based answer family is laid out like the PIN family, with KBA messages and
    /// states.
    /// </summary>
    [Serializable]
    public class Browser_RegistrationMethod_KBA_Base : Browser_RegistrationMethod_Base
    {
        protected Browser_RegistrationMethod_KBA_Base(MFAEnums.UserState s, int i)
            : base(s, i)
        {
            _stateName = "Browser_RegistrationMethod_KBA_Base";
        }

        /// <summary>
        /// Answers arrive in one text field separated by semicolons, so "blue;Paris" becomes two
        /// answers. Split keeps empty entries, so "a;;b" yields three answers, the middle one
        /// empty.
        /// </summary>
        protected static char[] separators = new char[] { ';' };

        protected sealed override string SuccessMessage
        {
            get { return ConfigurationManager.AppSettings["msgKBASuccess"]; }
        }

        protected sealed override string FailedMessage
        {
            get { return ConfigurationManager.AppSettings["msgKBAFailed"]; }
        }

        protected sealed override string FailedMaxMessage
        {
            get { return ConfigurationManager.AppSettings["msgKBAMax"]; }
        }

        protected override bool VerifyRegistrationMethod(TextEntryArgs args)
        {
            // The split answers go to VerifyKBA in the order typed; success is logged as event
            // 24110.
            Boolean verified = args.User.VerifyKBA(args.Text.Split(separators));
            if (verified)
            {
                Logging.LogExtendedMsg(24110, Logging.LOGINFO, args.User.UserID, SuccessMessage);
            }
            return verified;
        }

        protected override State IncorrectState(int i)
        {
            // Failed KBA attempts move to the Incorrect KBA state, which logs event 24210 while it
            // is being constructed.
            return new Incorrect_Browser_RegistrationMethod_KBA(i);
        }

        /// <summary>
        /// too many KBA registration method attempts
        /// </summary>
        /// <param name="i">number of attempts</param>
        /// <returns></returns>
        protected override State IncorrectStateMaxAttempts(int i)
        {
            return new SecurityViolation_ExceededMaxKBAAttempts(i);
        }
    }

    [Serializable]
    public class Browser_RegistrationMethod_KBA : Browser_RegistrationMethod_KBA_Base
    {
        /// <summary>
        /// Entry state for KBA verification, starting at attempt 1.
        /// </summary>
        public Browser_RegistrationMethod_KBA()
            : base(MFAEnums.UserState.Browser_RegistrationMethod_KBA, 1)
        {
            _stateName = "Browser_RegistrationMethod_KBA";
        }
    }

    [Serializable]
    public class Incorrect_Browser_RegistrationMethod_KBA : Browser_RegistrationMethod_KBA_Base, IIncorrectBrowserRegistrationMethod
    {
        public Incorrect_Browser_RegistrationMethod_KBA(int i)
            : base(MFAEnums.UserState.Incorrect_Browser_RegistrationMethod_KBA, i)
        {
            _stateName = "Incorrect_Browser_RegistrationMethod_KBA";
            // As in the PIN state, the logged attempt number is i - 1.
            Logging.LogExtendedMsg(24210, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, FailedMessage + ", attemps: " + (i - 1));
        }
    }

    /// <summary>
    /// The one-time-password family differs from PIN and KBA by remembering why the last check
    /// failed and passing that reason to the next Incorrect state.
    /// </summary>
    [Serializable]
    public class Browser_RegistrationMethod_OTP_Base : Browser_RegistrationMethod_Base
    {
        protected Browser_RegistrationMethod_OTP_Base(MFAEnums.UserState s, int i)
            : base(s, i)
        {
            _stateName = "Browser_RegistrationMethod_OTP_Base";
            // Each new OTP state starts with an Undefined reason until VerifyRegistrationMethod
            // runs or the code that creates it overwrites the reason.
            FailureReason = global::NorsaNo.Foundation.Enumeration.VerifiedOTPStatus.Undefined;
        }

        protected sealed override string SuccessMessage
        {
            get { return ConfigurationManager.AppSettings["msgOTPSuccess"]; }
        }

        protected sealed override string FailedMessage
        {
            get { return ConfigurationManager.AppSettings["msgOTPFailed"]; }
        }

        protected sealed override string FailedMaxMessage
        {
            get { return ConfigurationManager.AppSettings["msgOTPMax"]; }
        }

        /// <summary>
        /// OTP failure reason (if previous call was not successful)
        /// </summary>
        public virtual global::NorsaNo.Foundation.Enumeration.VerifiedOTPStatus FailureReason { get; protected set; }

        /// <summary>
        /// Call newly abstracted verification of OTP
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected override bool VerifyRegistrationMethod(TextEntryArgs args)
        {
            bool success = false;

            // The returned status is stored whether or not it succeeds, so IncorrectState can copy
            // it. Only the Verfied status counts as success, which is logged as event 24120.
            FailureReason = args.User.VerifyOneTimePassword(args.Text, false);
            if (global::NorsaNo.Foundation.Enumeration.VerifiedOTPStatus.Verfied == FailureReason)
            {
                success = true;
                Logging.LogExtendedMsg(24120, Logging.LOGINFO, args.User.UserID, SuccessMessage);
            }
            return success;
        }

        /// <summary>
        /// OTP enrollment was incorrect
        /// </summary>
        /// <param name="i">number of attempts</param>
        /// <returns></returns>
        protected override State IncorrectState(int i)
        {
            // The object initializer runs after the constructor, so the reason copied here
            // replaces the Undefined value the constructor set.
            return new Incorrect_Browser_RegistrationMethod_OTP(i)
            {
                FailureReason = this.FailureReason
            };
        }

        /// <summary>
        /// Too many attempts to enter correct OTP
        /// </summary>
        /// <param name="i">number of attempts</param>
        /// <returns></returns>
        protected override State IncorrectStateMaxAttempts(int i)
        {
            // The max-attempts state receives only the attempt number, not the failure reason.
            return new SecurityViolation_ExceededMaxOTPAttempts(i);
        }
    }

    [Serializable]
    public class Browser_RegistrationMethod_OTP : Browser_RegistrationMethod_OTP_Base
    {
        /// <summary>
        /// Entry state for OTP verification, starting at attempt 1.
        /// </summary>
        public Browser_RegistrationMethod_OTP()
            : base(MFAEnums.UserState.Browser_RegistrationMethod_OTP, 1)
        {
            _stateName = "Browser_RegistrationMethod_OTP";
        }
    }

    [Serializable]
    public class Incorrect_Browser_RegistrationMethod_OTP : Browser_RegistrationMethod_OTP_Base, IIncorrectBrowserRegistrationMethod
    {
        public Incorrect_Browser_RegistrationMethod_OTP(int i)
            : base(MFAEnums.UserState.Incorrect_Browser_RegistrationMethod_OTP, i)
        {
            _stateName = "Incorrect_Browser_RegistrationMethod_OTP";
            // Logs i - 1 as the attempt number, like the PIN and KBA Incorrect states.
            Logging.LogExtendedMsg(24220, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, FailedMessage + ", attemps: " + (i - 1));
        }
    }

    /// <summary>
    /// The accept/deny family ignores the typed text when verifying and instead polls the status of
    /// the user's outstanding second-factor request. Failures are routed by that status rather than
    /// by an attempt count.
    /// </summary>
    [Serializable]
    public class Browser_RegistrationMethod_AcceptDeny_Base : Browser_RegistrationMethod_Base
    {
        protected Browser_RegistrationMethod_AcceptDeny_Base(MFAEnums.UserState s, int i)
            : base(s, i)
        {
            _stateName = "Browser_RegistrationMethod_AcceptDeny_Base";
            // The reason starts as Waiting, and that value is kept if the status lookup returns
            // nothing, which decides the route taken in VerificationFailed.
            FailureReason = global::NorsaNo.Foundation.Enumeration.AcceptRequestRequstStatus.Waiting;
        }

        protected sealed override string SuccessMessage
        {
            get { return ConfigurationManager.AppSettings["msgAcceptDenySuccess"]; }
        }

        protected sealed override string FailedMessage
        {
            // The denial text is localized for the user's language, with the English sentence as
            // fallback. It is also the message handed to the denied security-violation state.
            get { return MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText(CurrentContext.CurrentUser.Language, "acceptdeny_deniedmessage", "The login request is denied. Please try to login again"); }
        }

        /// <summary>
        /// Accept/Deny failure message (if previous call was not successful)
        /// </summary>
        public virtual global::NorsaNo.Foundation.Enumeration.AcceptRequestRequstStatus FailureReason { get; protected set; }

        protected override bool VerifyRegistrationMethod(TextEntryArgs args)
        {
            bool success = false;
            // Looks up the current status by the request's Id. When a status comes back, it is
            // copied onto the user's request info and into FailureReason; when the lookup returns
            // null, the previously stored status is what gets tested below.
            var status = global::NorsaNo.TwoFactor.AcceptDenyRequestStatusManager.Instance.GetAcceptDenyRequestStatus(CurrentContext.CurrentUser.SecondFactorRequestInfo.Id.ToString(), true);
            if (status != null)
            {
                CurrentContext.CurrentUser.SecondFactorRequestInfo.Status = status.Status;
                CurrentContext.CurrentUser.SecondFactorRequestInfo.ReplyMessage = status.ReplyMessage;
                FailureReason = CurrentContext.CurrentUser.SecondFactorRequestInfo.Status;
            }
            // Accepted is the only success, and it also clears the user's multi-factor attempts.
            if (CurrentContext.CurrentUser.SecondFactorRequestInfo.Status.Equals(global::NorsaNo.Foundation.Enumeration.AcceptRequestRequstStatus.Accepted))
            {
                success = true;
                CurrentContext.CurrentUser.ClearMultiFactorAttempts();
            }
            return success;
        }

        /// <summary>
        /// Replaces the base failure handling, so no attempt is recorded and MaxAttempt is not
        /// checked. Declined, Failed and TimedOut go to the Failed state carrying the reason, while
        /// Waiting and any other status go straight to the denied security violation. For example,
        /// a lookup that returned null on a fresh state leaves FailureReason at Waiting, which
        /// leads to the denied state.
        /// </summary>
        protected override void VerificationFailed(Object o, TextEntryArgs args)
        {
            switch (FailureReason)
            {
                case global::NorsaNo.Foundation.Enumeration.AcceptRequestRequstStatus.Declined:
                case global::NorsaNo.Foundation.Enumeration.AcceptRequestRequstStatus.Failed:
                case global::NorsaNo.Foundation.Enumeration.AcceptRequestRequstStatus.TimedOut:
                    ((StateMachine)o).Next(this.IncorrectState(Attempts));
                    break;
                case global::NorsaNo.Foundation.Enumeration.AcceptRequestRequstStatus.Waiting:
                default:
                    ((StateMachine)o).Next(this.IncorrectStateMaxAttempts(Attempts));
                    break;
            }
        }

        /// <summary>
        /// Login request was not accepted
        /// </summary>
        /// <param name="i">number of attempts</param>
        /// <returns></returns>
        protected override State IncorrectState(int i)
        {
            // The Failed state takes this state's Attempts value and the copied reason; the object
            // initializer overrides the Waiting value set by its constructor.
            return new Failed_Browser_RegistrationMethod_AcceptDeny_LoginRequest(i)
            {
                FailureReason = this.FailureReason
            };
        }

        /// <summary>
        /// Login request was denied
        /// </summary>
        /// <param name="i">number of attempts</param>
        /// <returns></returns>
        protected override State IncorrectStateMaxAttempts(int i)
        {
            // The attempt number is not used; the denied state is built only from the localized
            // denial message.
            return new Denied_Browser_RegistrionMethod_AcceptDeny_LoginRequest(FailedMessage);
        }

    }

    [Serializable]
    public class Browser_RegistrationMethod_AcceptDeny_LoginRequest : Browser_RegistrationMethod_AcceptDeny_Base
    {
        /// <summary>
        /// Entry state that waits for the login request to be accepted, starting at attempt 1.
        /// </summary>
        public Browser_RegistrationMethod_AcceptDeny_LoginRequest()
            : base(MFAEnums.UserState.Browser_RegistrationMethod_AcceptDeny_LoginRequest, 1)
        {
            _stateName = "Browser_RegistrationMethod_AcceptDeny_LoginRequest";
        }
    }

    [Serializable]
    public class Expired_Browser_RegistrationMethod_AcceptDeny_LoginRequest : Browser_RegistrationMethod_AcceptDeny_Base
    {
        /// <summary>
        /// The Expired and Failed states share all accept/deny behaviour and differ only in their
        /// user state and name.
        /// </summary>
        public Expired_Browser_RegistrationMethod_AcceptDeny_LoginRequest(int i)
            : base(MFAEnums.UserState.Expired_Browser_RegistrationMethod_AcceptDeny_LoginRequest, i)
        {
            _stateName = "Expired_Browser_RegistrationMethod_AcceptDeny_LoginRequest";
        }
    }

    [Serializable]
    public class Failed_Browser_RegistrationMethod_AcceptDeny_LoginRequest : Browser_RegistrationMethod_AcceptDeny_Base
    {
        public Failed_Browser_RegistrationMethod_AcceptDeny_LoginRequest(int i)
            : base(MFAEnums.UserState.Failed_Browser_RegistrationMethod_AcceptDeny_LoginRequest, i)
        {
            _stateName = "Failed_Browser_RegistrationMethod_AcceptDeny_LoginRequest";
        }
    }

    [Serializable]
    public class Denied_Browser_RegistrionMethod_AcceptDeny_LoginRequest : SecurityViolation
    {
        /// <summary>
        /// This is a SecurityViolation rather than an accept/deny state, and it is built from a
        /// message only.
        /// </summary>
        public Denied_Browser_RegistrionMethod_AcceptDeny_LoginRequest(string message)
            : base(message)
        {
            _stateName = "Denied_Browser_RegistrationMethod_AcceptDeny_LoginRequest";
        }
    }
}

/*
 * Defines password-related states of an authentication state machine. Most of these states react
 * to user text entry by validating or changing a password, then hand the machine a successor state
 * through StateMachine.Next. UserPasswordExpire takes a combined user, password and optional
 * new-password entry; it changes an expired or expiring password and retries validation with the
 * new one. Init_Password_Base and the Check_Password_Base family verify a password and route
 * success to a registration or Success state, depending on token setting and kiosk status.
 * Failures create an Incorrect_* state carrying the incremented attempt count until the configured
 * maximum, after which a SecurityViolation state is chosen. Browser_SecondFactor_Check picks the
 * second-factor check state from the machine's functional tokens, and
 * Browser_SecondFactor_Check_Base provides credential count limit tests for derived states.
 */
using System;
using System.Xml.Serialization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Web.Security;

using MFA.WebControls;
using MFA.WebControls.FoundationClasses;
using MFA.Utilities;
using NorsaNo.Environment;
using NorsaNo.Foundation.Enumeration;

using MFA.NorsaNo;

namespace MFA.WebControls.FoundationClasses
{
    /////////////////////////////////////////////////////////////////
    // User Entry States
    /////////////////////////////////////////////////////////////////
    [Serializable]
    public class UserPasswordExpire : UserEntryState
    {
        #region Constructors

        /// <summary>
        /// Built with attempt number i; the base receives the state id and count, and this
        /// constructor then logs event 21110 against the current context user.
        /// </summary>
        public UserPasswordExpire( int i ) : base(MFAEnums.UserState.UserPasswordExpire, i)
        {
            _stateName = "UserPasswordExpire"; 

            Logging.LogExtendedMsg(21110, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "User password expires or is going to expire. - attempts: " + i.ToString());
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Handles the combined entry: the first text is passed to GetUser, the second is the
        /// current password and an optional third is a new password. The lookup status picks the
        /// next state, which is handed to the StateMachine passed in as o.
        /// </summary>
        public override void OnTextEntry(object o, MultiTextEntryArgs args)
        {
            try
            {
                base.OnTextEntry(o, args);

                // Get user
                int rtnCode;
                try
                {
                    // The returned code is compared below against ContextUserStatus values.
                    rtnCode = args.User.GetUser(args.Texts[0], true, true);
                }
                catch(Exception ex)
                {
                    // A lookup exception is mapped to the Profile status, so the switch routes it
                    // to Incorrect_Profile_DataErr instead of letting it reach the outer catch.
                    rtnCode = (int)ContextUserStatus.Profile;
                    Logging.LogMsg("UserEntryState.OnTextEntry, get user exeption: " + ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 1, "", null, args.Texts[0]);
                    Logging.LogMsg("UserEntryState.OnTextEntry, get user exeption stack trace: " + ex.StackTrace, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 1, "", null, args.Texts[0]);
                }


                string password = args.Texts[1];
                // Stays empty unless ChangePassword reports a failure; the default case then
                // passes it on to Incorrect_ChangePassword.
                string rtnPwdResetMsg = string.Empty;
                // Set once the password has been changed, so the expiry warning checks in the OK
                // case cannot jump back to the PasswordExpired case a second time and loop.
                bool pwdExpCheckDone = false;
                // Example: the user enters an expiring password plus a new one. GetUser returns OK
                // and validation succeeds; PasswordExpired() is positive and a third entry exists,
                // so control jumps to the PasswordExpired case. ChangePassword returns empty, the
                // new password becomes current, and the OK case runs again, this time skipping the
                // warning and moving on.
                switch (rtnCode)
                {
                    case (int)ContextUserStatus.OK:     // Password
                        Logging.LogExtendedMsg((int)MFAELogCategory.Auth_UserVerificationComplete, Logging.LOGINFO, args.User.UserID, ConfigurationManager.AppSettings["msgGetUserSuccess"]);

                        // Registered and unregistered users both validate the password, store it
                        // and run the expiry warning; they differ in which state follows.
                        if (args.User.MFARegistered)
                        {
                            // delete validation
                            if (CurrentContext.Machine.IsKiosk && ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Reset)
                            {
                                // Kiosk machines in Reset GUI mode for the MFA or Delete product
                                // finish with Success right after the password check, with no
                                // second-factor check.
                                if (ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.MFA ||
                                    ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.Delete)
                                {
                                    if (!args.User.ValidateUser(password))
                                        goto default;
                                    // Stored only after a successful validation, so the context
                                    // user holds the password that was just verified.
                                    args.User.Password = password;

                                    // Password expiration warning
                                    if ((!pwdExpCheckDone) && (args.Texts.Length >= 3) && (!string.IsNullOrEmpty(args.Texts[2].Trim())) && (args.User.PasswordExpired() > 0))
                                    {
                                        // User password is going to expire. To skip the check
                                        Logging.LogMsg("User password is going to expire.", Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.UserPasswordExpired);
                                        Logging.LogExtendedMsg((int)MFAELogCategory.UserPasswordExpired, Logging.LOGWARN, args.User.UserID, "User password is going to expire.");
                                        // Jumps to the password change; the condition above
                                        // requires a non-blank third entry, so the target case
                                        // always takes its change branch on this path.
                                        goto case (int)ContextUserStatus.PasswordExpired;
                                    }

                                    ((StateMachine)o).Next(new Success());
                                    // Leaves the switch so the general registered-user steps below
                                    // do not run as well.
                                    break;
                                }
                            }

                            // Reached by registered users not handled by the kiosk reset branch;
                            // success leads to Browser_SecondFactor_Check.
                            if (!args.User.ValidateUser(password))
                                goto default;

                            args.User.Password = password;

                            // Password expiration warning
                            if ((!pwdExpCheckDone) && (args.Texts.Length >= 3) && (!string.IsNullOrEmpty(args.Texts[2].Trim())) && (args.User.PasswordExpired() > 0))
                            {
                                // User password is going to expire. To skip the check
                                Logging.LogMsg("User password is going to expire.", Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.UserPasswordExpired);
                                Logging.LogExtendedMsg((int)MFAELogCategory.UserPasswordExpired, Logging.LOGWARN, args.User.UserID, "User password is going to expire.");
                                goto case (int)ContextUserStatus.PasswordExpired;
                            }

                            ((StateMachine)o).Next(new Browser_SecondFactor_Check());
                        }
                        else
                        {
                            // Unregistered users follow the same validate, store and warning steps
                            // and also continue to Browser_SecondFactor_Check.
                            if (args.User.ValidateUser(password))
                            {
                                args.User.Password = password;

                                // Password expiration warning
                                if ((!pwdExpCheckDone) && (args.Texts.Length >= 3) && (!string.IsNullOrEmpty(args.Texts[2].Trim())) && (args.User.PasswordExpired() > 0))
                                {
                                    // User password is going to expire. To skip the check
                                    Logging.LogMsg("User password is going to expire.", Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.UserPasswordExpired);
                                    Logging.LogExtendedMsg((int)MFAELogCategory.UserPasswordExpired, Logging.LOGWARN, args.User.UserID, "User password is going to expire.");
                                    goto case (int)ContextUserStatus.PasswordExpired;
                                }

                                ((StateMachine)o).Next(new Browser_SecondFactor_Check());
                            }
                            else
                                goto default;
                        }
                        break;
                    // Unlike the profile, disabled and locked cases, the group case increments the
                    // attempt count.
                    case (int)ContextUserStatus.InvalidGroup:    // Group
                        ((StateMachine)o).Next(new Incorrect_Group(Attempts + 1));
                        break;
                    case (int)ContextUserStatus.Profile:    // Proflie Data Error
                        ((StateMachine)o).Next(new Incorrect_Profile_DataErr(Attempts));
                        break;
                    case (int)ContextUserStatus.Disabled:    // Disabled account
                        ((StateMachine)o).Next(new Incorrect_Disabled_Account(Attempts));
                        break;
                    case (int)ContextUserStatus.Locked:    // Locked account
                        ((StateMachine)o).Next(new Incorrect_Locked_Account(Attempts));
                        break;
                    case (int)ContextUserStatus.PasswordExpired:    // Account expired / expiring
                        // With a non-blank third entry the password is changed. Without one,
                        // control retries the OK case, which validates the current password and
                        // cannot return here, because its warning checks need that entry.
                        if ((args.Texts.Length >= 3) && (args.Texts[2].Trim() != string.Empty))
                        {
                            // Verify old password first
                            Logging.LogMsg("User password expired. To change the password", Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.UserPasswordExpired, "", null, args.Texts[0]);

                            // Receives the current password and the new one; an empty result means
                            // success, and any other string is kept as the failure message.
                            rtnPwdResetMsg = args.User.ChangePassword(password, args.Texts[2]);
                            if (rtnPwdResetMsg == string.Empty)
                            {
                                // From here on the new password is the one validated and stored
                                // when the OK case runs again.
                                password = args.Texts[2];
                                pwdExpCheckDone = true;

                                goto case (int)ContextUserStatus.OK;    // retry
                            }
                        }
                        else
                            goto case (int)ContextUserStatus.OK;    // retry
                        // Reached only when ChangePassword returned a message, so the default case
                        // records a failed change.
                        goto default;
                    default:    // invalid message
                        // A MaxAttempt of zero or less means no limit. Example with MaxAttempt 3:
                        // failures at Attempts 1 and 2 lead to Incorrect_ChangePassword with 2 and
                        // 3, and a failure at Attempts 3 yields the security violation state.
                        if (args.MaxAttempt <= 0 || base.Attempts < args.MaxAttempt)
                            ((StateMachine)o).Next(new Incorrect_ChangePassword(Attempts + 1, rtnPwdResetMsg));
                        else
                            ((StateMachine)o).Next(new SecurityViolation_ExceededMaxChangePasswordAttempts(Attempts));
                        break;
                }
           }
            catch(System.Threading.ThreadAbortException)
            {
            }
            catch (Exception SaEx)
            {
                // ThreadAbortException is caught above without logging; ASP.NET raises it from
                // Response.End or Response.Redirect, and the runtime rethrows it when that catch
                // block ends. Any other exception is logged with its stack trace and message, then
                // rethrown.
                Logging.LogExtendedMsg((int)MFAELogCategory.Exception, Logging.LOGERROR, args.User.UserID, "UerEntryState.OnTextEntry exception: " + SaEx.StackTrace);
                Logging.LogMsg(SaEx.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.Exception, "", null, args.User.UserID);
                throw SaEx;
            }
        }

        #endregion
    }

    /// <summary>
    /// State entered after a failed password change. It inherits UserPasswordExpire's text
    /// handling, so the next entry goes through the same lookup, change and retry logic with the
    /// carried attempt count.
    /// </summary>
    [Serializable]
    public class Incorrect_ChangePassword : UserPasswordExpire, IIncorrectUserStatus
    {
        #region Protected fields

        /// <summary>
        /// Failure text from ChangePassword. It is empty when the failure came from a rejected
        /// password rather than a rejected change.
        /// </summary>
        protected string _errMsg;

        #endregion

        #region Constructors

        public Incorrect_ChangePassword(int i, string errMsg)
            : base(i)
        {
            // Overrides the state id set by the UserPasswordExpire constructor, which has already
            // run and written its own 21110 log entry.
            _id = MFAEnums.UserState.Incorrect_ChangePassword;
            _stateName = "Incorrect_ChangePassword";

            // Logs i - 1, the failures so far, because i is the number of the attempt about to be
            // made; a failure at Attempts 1 gives i = 2 and logs 1.
            Logging.LogExtendedMsg(21120, Logging.LOGWARN, 
                CurrentContext.CurrentUser.UserID, 
                "Change password failed" + " - attempts: " + (i - 1).ToString() + ", " + errMsg);
            _errMsg = errMsg;
        }

        #endregion
        
        #region Public properties

        /// <summary>
        /// Read-only access to the change failure message, which is set once in the constructor.
        /// </summary>
        public string ErrMsg
        {
            get { return _errMsg; }
        }

        #endregion
    }
    
    /////////////////////////////////////////////////////////////////
    // Password States
    /////////////////////////////////////////////////////////////////
    [Serializable]
    public class Init_Password_Base : State
    {
        #region Protected fields

        /// <summary>
        /// Attempt number of the current entry: 1 in Init_Password, then one higher for each
        /// Incorrect_Init_Password.
        /// </summary>
        protected int _attempts;

        #endregion

        #region Constructors

        protected Init_Password_Base(MFAEnums.UserState s, int i) : base(s)
        {
            _stateName = "Init_Password_Base";
        
            _attempts = i;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Validates the single entered password; success leads to Register_User. With MaxAttempt
        /// 3, failures at tries 1 and 2 lead to Incorrect_Init_Password(2) and (3), and a third
        /// failure gives SecurityViolation_ExceededMaxPasswordAttempts(3). A MaxAttempt of zero or
        /// less never reaches the violation state.
        /// </summary>
        public override void OnTextEntry(Object o, TextEntryArgs args)
        {
            try
            {
                base.OnTextEntry(o, args);

                if (args.User.ValidateUser(args.Text))
                {
                    Logging.LogExtendedMsg(22000, Logging.LOGINFO, args.User.UserID, ConfigurationManager.AppSettings["msgValidateUserSuccess"]);
                    ((StateMachine)o).Next(new Register_User());                
                }
                else if (args.MaxAttempt <= 0 || _attempts < args.MaxAttempt)
                    ((StateMachine)o).Next(new Incorrect_Init_Password(_attempts + 1));
                else
                    ((StateMachine) o).Next(new SecurityViolation_ExceededMaxPasswordAttempts(_attempts));
            }
            catch(System.Threading.ThreadAbortException)
            {
            }
            catch (Exception SaEx)
            {
                // Event 22001 marks exceptions here, while 22000 marks success; the exception is
                // rethrown after logging.
                Logging.LogExtendedMsg(22001, Logging.LOGERROR, args.User.UserID, _stateName + ".OnTextEntry exception: " + SaEx.Message);
                Logging.LogMsg(SaEx.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 22001);
                throw SaEx;
            }
        }

        #endregion
    }

    [Serializable]
    public class Init_Password : Init_Password_Base
    {
        #region Constructors

        /// <summary>
        /// First try, so the attempt count starts at 1.
        /// </summary>
        public Init_Password() : base(MFAEnums.UserState.Init_Password, 1)
        {
            _stateName = "Init_Password";
        }

        #endregion
    }

    [Serializable]
    public class Incorrect_Init_Password : Init_Password_Base
    {
        #region Constructors

        public Incorrect_Init_Password(int i) : base(MFAEnums.UserState.Incorrect_Init_Password, i)
        {
            _stateName = "Incorrect_Init_Password";

            // Logs the number of failed tries so far, i - 1.
            Logging.LogExtendedMsg(22010, Logging.LOGWARN, 
                CurrentContext.CurrentUser.UserID, 
                ConfigurationManager.AppSettings["msgValidateUserFailed"] + " - attempts: " + (i - 1).ToString());
        }

        #endregion
    }

    /// <summary>
    /// Template for password check states. OnTextEntry validates the entry, then calls
    /// VerificationSuccess or VerificationFailed. Each derived base supplies the retry state and
    /// the success routing and sets _stateName and _eventId; the attempt number is passed on to
    /// AttemptState.
    /// </summary>
    [Serializable]
    public abstract class Check_Password_Base : AttemptState
    {
        #region Protected fields

        /// <summary>
        /// Base log event id: success is logged under it and exceptions under _eventId + 1. Derived
        /// constructors replace the 20000 default; for example, 22100 gives 22101 for exceptions.
        /// </summary>
        protected int _eventId;

        #endregion

        #region Constructors

        protected Check_Password_Base(MFAEnums.UserState s, int i) : base(s, i)
        {
            _eventId = 20000;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Builds the retry state for attempt number i.
        /// </summary>
        protected abstract State IncorrectState(int i);

        /// <summary>
        /// Virtual, so a derived class can pick a different state once the limit is reached.
        /// </summary>
        protected virtual State IncorrectStateMaxAttempts(int i)
        {
            return new SecurityViolation_ExceededMaxPasswordAttempts(i);
        }

        /// <summary>
        /// Chooses the next state after a correct password; it only receives the state machine
        /// object.
        /// </summary>
        protected abstract void VerificationSuccess(Object o);

        protected virtual void VerificationFailed(Object o, TextEntryArgs args)
        {
            // Zero or less means no limit. Otherwise the retry state gets Attempts + 1, and the
            // limit state gets the current Attempts.
            if (args.MaxAttempt <= 0 || Attempts < args.MaxAttempt)
                ((StateMachine)o).Next(IncorrectState(Attempts + 1));
            else
                ((StateMachine)o).Next(IncorrectStateMaxAttempts(Attempts));
        }

        #endregion

        #region Public methods

        public override void OnTextEntry(Object o, TextEntryArgs args)
        {
            try
            {
                // Debug trace written before the base handler runs.
                Logging.LogMsg(_stateName + ".OnTextEntry() with args ", Logging.LOGDEBUG, -1, -1, "", null, args.User.UserID);
                base.OnTextEntry(o, args);


                if (args.User.ValidateUser(args.Text))
                {
                    Logging.LogExtendedMsg(_eventId, Logging.LOGINFO, args.User.UserID, ConfigurationManager.AppSettings["msgValidateUserSuccess"]);

                    VerificationSuccess(o);
                }
                else
                {
                    // Virtual, so failure handling can be replaced as a whole and not only through
                    // the two factories.
                    VerificationFailed(o, args);
                }
            }
            catch(System.Threading.ThreadAbortException)
            {
            }
            catch (Exception SaEx)
            {
                Logging.LogExtendedMsg(_eventId + 1, Logging.LOGERROR, args.User.UserID, _stateName + ".OnTextEntry exception: " + SaEx.Message);
                Logging.LogMsg(SaEx.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, _eventId + 1);
                throw SaEx;
            }
        }

        #endregion
    }


    /// <summary>
    /// Kiosk password check; success and exceptions are logged under 22100 and 22101, and failures
    /// lead to Incorrect_Kiosk_Check_Password.
    /// </summary>
    [Serializable]
    public class Kiosk_Check_Password_Base : Check_Password_Base
    {
        #region Constructors

        protected Kiosk_Check_Password_Base(MFAEnums.UserState s, int i) : base(s, i)
        {
            _stateName = "Kiosk_Check_Password_Base";
            _eventId = 22100;
        }

        #endregion

        #region Protected Methods

        protected override State IncorrectState(int i) 
        {
            return new Incorrect_Kiosk_Check_Password(i);
        }

        /// <summary>
        /// Leads to Success whether or not the machine is a kiosk.
        /// </summary>
        protected override void VerificationSuccess(Object o)
        {
            if( CurrentContext.Machine.IsKiosk )
                ((StateMachine)o).Next(new Success());
            else
                ((StateMachine)o).Next(new Success());
        }
        #endregion
    }

    [Serializable]
    public class Kiosk_Check_Password : Kiosk_Check_Password_Base
    {
        #region Constructors

        /// <summary>
        /// Entry state of the kiosk check, starting at attempt 1.
        /// </summary>
        public Kiosk_Check_Password() : base(MFAEnums.UserState.Kiosk_Check_Password, 1)
        {
            _stateName = "Kiosk_Check_Password";
        }

        #endregion
    }

    /// <summary>
    /// Retry state implementing IIncorrectUserStatus and IIncorrectUserPassword, as the other
    /// Incorrect_*_Check_Password states do.
    /// </summary>
    [Serializable]
    public class Incorrect_Kiosk_Check_Password : Kiosk_Check_Password_Base, IIncorrectUserStatus, IIncorrectUserPassword
    {
        #region Constructors

        public Incorrect_Kiosk_Check_Password(int i) : base(MFAEnums.UserState.Incorrect_Kiosk_Check_Password, i)
        {
            _stateName = "Incorrect_Kiosk_Check_Password";

            // Logs i - 1, the failed tries before this one.
            Logging.LogExtendedMsg(22110, Logging.LOGWARN, 
                CurrentContext.CurrentUser.UserID, 
                ConfigurationManager.AppSettings["msgValidateUserFailed"] + " - attempts: " + (i - 1).ToString());
        }

        #endregion
    }

    /// <summary>
    /// Cookie password check logging under 22200; failures lead to Incorrect_Cookie_Check_Password.
    /// </summary>
    [Serializable]
    public class Cookie_Check_Password_Base : Check_Password_Base
    {
        #region Constructors

        protected Cookie_Check_Password_Base(MFAEnums.UserState s, int i) : base(s, i)
        {
            _stateName = "Cookie_Check_Password_Base";
            _eventId = 22200;
        }

        #endregion

        #region Protected Methods

        protected override State IncorrectState(int i) 
        {
            return new Incorrect_Cookie_Check_Password(i);
        }

        /// <summary>
        /// Kiosks finish at Success; other machines go on to register the cookie through
        /// Register_Cookie_Browser.
        /// </summary>
        protected override void VerificationSuccess(Object o)
        {
            if ( CurrentContext.Machine.IsKiosk)
                ((StateMachine)o).Next(new Success());
            else
                ((StateMachine)o).Next(new Register_Cookie_Browser());
        }
        #endregion
    }

    [Serializable]
    public class Cookie_Check_Password : Cookie_Check_Password_Base
    {
        #region Constructors

        public Cookie_Check_Password() : base(MFAEnums.UserState.Cookie_Check_Password, 1)
        {
            _stateName = "Cookie_Check_Password";
        }

        #endregion
    }

    [Serializable]
    public class Incorrect_Cookie_Check_Password : Cookie_Check_Password_Base, IIncorrectUserStatus, IIncorrectUserPassword
    {
        #region Constructors

        public Incorrect_Cookie_Check_Password(int i) : base(MFAEnums.UserState.Incorrect_Cookie_Check_Password, i)
        {
            _stateName = "Incorrect_Cookie_Check_Password";

            Logging.LogExtendedMsg(22210, Logging.LOGWARN, 
                CurrentContext.CurrentUser.UserID, 
                ConfigurationManager.AppSettings["msgValidateUserFailed"] + " - attempts: " + (i - 1).ToString());
        }

        #endregion
    }

    /// <summary>
    /// X509 password check logging under 22300; failures lead to Incorrect_X509_Check_Password.
    /// </summary>
    [Serializable]
    public class X509_Check_Password_Base : Check_Password_Base
    {
        #region Constructors

        protected X509_Check_Password_Base(MFAEnums.UserState s, int i) : base(s, i)
        {
            _stateName = "X509_Check_Password_Base";
            _eventId = 22300;
        }

        #endregion

        #region Protected Methods

        protected override State IncorrectState(int i) 
        {
            return new Incorrect_X509_Check_Password(i);
        }

        protected override void VerificationSuccess(Object o)
        {
            // Without RenewCert a correct password ends at Success. With it, the browser
            // certificate is registered again: through the request state for the
            // X509_Browser_First and X509_Browser_Only token settings, and through the start state
            // otherwise.
            if( ApplianceEnvironment.Certificate.RenewCert )
            {
                if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_Browser_First || CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_Browser_Only)
                    ((StateMachine)o).Next(new Register_X509_Browser_Request());
                else
                    ((StateMachine)o).Next(new Register_X509_Browser_Start());
            }
            else
                ((StateMachine)o).Next(new Success());
        }
        #endregion
    }

    [Serializable]
    public class X509_Check_Password : X509_Check_Password_Base
    {
        #region Constructors

        public X509_Check_Password() : base(MFAEnums.UserState.X509_Check_Password, 1)
        {
            _stateName = "X509_Check_Password";
        }

        #endregion
    }

    [Serializable]
    public class Incorrect_X509_Check_Password : X509_Check_Password_Base, IIncorrectUserStatus, IIncorrectUserPassword
    {
        #region Constructors

        public Incorrect_X509_Check_Password(int i) : base(MFAEnums.UserState.Incorrect_X509_Check_Password, i)
        {
            _stateName = "Incorrect_X509_Check_Password";

            Logging.LogExtendedMsg(22310, Logging.LOGWARN, 
                CurrentContext.CurrentUser.UserID, 
                ConfigurationManager.AppSettings["msgValidateUserFailed"] + " - attempts: " + (i - 1).ToString());
        }

        #endregion
    }
    
    /// <summary>
    /// Standard password check logging under 22900; its success routing depends on kiosk status,
    /// product type and functional tokens.
    /// </summary>
    [Serializable]
    public class Standard_Check_Password_Base : Check_Password_Base
    {
        #region Constructors

        protected Standard_Check_Password_Base(MFAEnums.UserState s, int i) : base(s, i)
        {
            _stateName = "Standard_Check_Password_Base";
            _eventId = 22900;
        }

        #endregion

        #region Protected Methods

        protected override State IncorrectState(int i) 
        {
            return new Incorrect_Standard_Check_Password(i);
        }

        protected override void VerificationSuccess(Object o)
        {
            // On kiosks only the Transaction product goes on to X509 registration; every other
            // product ends at Success.
            if (CurrentContext.Machine.IsKiosk)
            {
                if (ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.Transaction)
                {
                    if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_Browser_First || CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_Browser_Only)
                        ((StateMachine)o).Next(new Register_X509_Browser_Request());
                    else
                        ((StateMachine)o).Next(new Register_X509_Browser_Start());
                }
                else
                    ((StateMachine)o).Next(new Success());
            }
            else
            {
                // Non-kiosk machines always register a second factor: Register_iOSDeviceID_DB for
                // iOSDeviceID, and otherwise the X509 request or start state, chosen by the same
                // token test as above.
                if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.iOSDeviceID)
                    ((StateMachine)o).Next(new Register_iOSDeviceID_DB());
                else if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_Browser_First || CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_Browser_Only)
                    ((StateMachine)o).Next(new Register_X509_Browser_Request());
                else
                    ((StateMachine)o).Next(new Register_X509_Browser_Start());
            }
        }
        #endregion
    }

    [Serializable]
    public class Standard_Check_Password : Standard_Check_Password_Base
    {
        #region Constructors

        public Standard_Check_Password() : base(MFAEnums.UserState.Standard_Check_Password, 1)
        {
            _stateName = "Standard_Check_Password";
        }

        #endregion
    }

    [Serializable]
    public class Incorrect_Standard_Check_Password : Standard_Check_Password_Base, IIncorrectUserStatus, IIncorrectUserPassword
    {
        #region Constructors

        public Incorrect_Standard_Check_Password(int i) : base(MFAEnums.UserState.Incorrect_Standard_Check_Password, i)
        {
            _stateName = "Incorrect_Standard_Check_Password";

            Logging.LogExtendedMsg(22910, Logging.LOGWARN, 
                CurrentContext.CurrentUser.UserID, 
                ConfigurationManager.AppSettings["msgValidateUserFailed"] + " - attempts: " + (i - 1).ToString());
        }

        #endregion
    }

    /// <summary>
    /// Zombie cookie password check logging under 22500; failures lead to
    /// Incorrect_ZombieCookie_Check_Password.
    /// </summary>
    [Serializable]
    public class ZombieCookie_Check_Password_Base : Check_Password_Base
    {
        #region Constructors

        protected ZombieCookie_Check_Password_Base(MFAEnums.UserState s, int i) : base(s, i)
        {
            _stateName = "ZombieCookie_Check_Password_Base";
            _eventId = 22500;
        }

        #endregion

        #region Protected Methods

        protected override State IncorrectState(int i) 
        {
            return new Incorrect_ZombieCookie_Check_Password(i);
        }

        /// <summary>
        /// Kiosks finish at Success; other machines continue to Register_UBC_Browser.
        /// </summary>
        protected override void VerificationSuccess(Object o)
        {
            if ( CurrentContext.Machine.IsKiosk)
                ((StateMachine)o).Next(new Success());
            else
                ((StateMachine)o).Next(new Register_UBC_Browser());
        }
        #endregion
    }

    [Serializable]
    public class ZombieCookie_Check_Password : ZombieCookie_Check_Password_Base
    {
        #region Constructors

        public ZombieCookie_Check_Password()
            : base(MFAEnums.UserState.ZombieCookie_Check_Password, 1)
        {
            _stateName = "ZombieCookie_Check_Password";
        }

        #endregion
    }

    [Serializable]
    public class Incorrect_ZombieCookie_Check_Password : ZombieCookie_Check_Password_Base, IIncorrectUserStatus, IIncorrectUserPassword
    {
        #region Constructors

        public Incorrect_ZombieCookie_Check_Password(int i)
            : base(MFAEnums.UserState.Incorrect_ZombieCookie_Check_Password, i)
        {
            _stateName = "Incorrect_ZombieCookie_Check_Password";

            // Logs i - 1, the failed tries so far, under event 22510.
            Logging.LogExtendedMsg(22510, Logging.LOGWARN,
                CurrentContext.CurrentUser.UserID,
                ConfigurationManager.AppSettings["msgValidateUserFailed"] + " - attempts: " + (i - 1).ToString());
        }

        #endregion
    }



    /// <summary>
    /// Fingerprint password check logging under 22600; failures lead to
    /// Incorrect_FingerPrint_Check_Password.
    /// </summary>
    [Serializable]
    public class FingerPrint_Check_Password_Base : Check_Password_Base
    {
        #region Constructors

        protected FingerPrint_Check_Password_Base(MFAEnums.UserState s, int i)
            : base(s, i)
        {
            _stateName = "FingerPrint_Check_Password_Base";
            _eventId = 22600;
        }

        #endregion

        #region Protected Methods

        protected override State IncorrectState(int i)
        {
            return new Incorrect_FingerPrint_Check_Password(i);
        }

        /// <summary>
        /// Kiosks finish at Success; other machines continue to Register_FingerPrint_Browser.
        /// </summary>
        protected override void VerificationSuccess(Object o)
        {
            if (CurrentContext.Machine.IsKiosk)
                ((StateMachine)o).Next(new Success());
            else
                ((StateMachine)o).Next(new Register_FingerPrint_Browser());
        }
        #endregion
    }

    [Serializable]
    public class FingerPrint_Check_Password : FingerPrint_Check_Password_Base
    {
        #region Constructors

        public FingerPrint_Check_Password()
            : base(MFAEnums.UserState.FingerPrint_Check_Password, 1)
        {
            _stateName = "FingerPrint_Check_Password";
        }

        #endregion
    }

    [Serializable]
    public class Incorrect_FingerPrint_Check_Password : FingerPrint_Check_Password_Base, IIncorrectUserStatus, IIncorrectUserPassword
    {
        #region Constructors

        public Incorrect_FingerPrint_Check_Password(int i)
            : base(MFAEnums.UserState.Incorrect_FingerPrint_Check_Password, i)
        {
            _stateName = "Incorrect_FingerPrint_Check_Password";

            // Logs i - 1, the failed tries so far, under event 22610.
            Logging.LogExtendedMsg(22610, Logging.LOGWARN,
                CurrentContext.CurrentUser.UserID,
                ConfigurationManager.AppSettings["msgValidateUserFailed"] + " - attempts: " + (i - 1).ToString());
        }

        #endregion
    }
    /////////////////////////////////////////////////////////////////
    // Browser states
    /////////////////////////////////////////////////////////////////
    [Serializable]
    public class Browser_SecondFactor_Check : State
    {
        #region Constructors

        /// <summary>
        /// State that does its work in Initialize, returning the concrete second-factor check that
        /// matches the machine's FunctionalTokens instead of handling text entry.
        /// </summary>
        public Browser_SecondFactor_Check() : base(MFAEnums.UserState.Browser_SecondFactor_Check)
        {
            _stateName = "Browser_SecondFactor_Check";
        }

        #endregion
        
        #region Public methods
        
        public override State Initialize()
        {
            try
            {
                Logging.LogMsg(_stateName + ".Initialize: switch CurrentContext.Machine.FunctionalTokens = " + CurrentContext.Machine.FunctionalTokens.ToString(), Logging.LOGDEBUG, (int)Logging.LogVerbosity.Complex);
                Logging.LogExtendedMsg(23000, Logging.LOGDEBUG, CurrentContext.CurrentUser.UserID, "FunctionalTokens: " + CurrentContext.Machine.FunctionalTokens.ToString());
                // X509_Files and AuthenticateAsIs both map to the X509 fallback check; each other
                // listed token has its own check state.
                switch (CurrentContext.Machine.FunctionalTokens)
                {
                    case MFAEnums.AllowedTokens.X509_Files:
                        return new Browser_SecondFactorX509FallBack_Check();
                    case MFAEnums.AllowedTokens.UBC_Files:
                        return new Browser_SecondFactorCookie_Check();
                    case MFAEnums.AllowedTokens.KeyGen:
                        return new Browser_SecondFactorKeyGen_Check();
                    case MFAEnums.AllowedTokens.iOSDeviceID:
                        return new Browser_SecondFactorIOSDevice_Check();
                    case MFAEnums.AllowedTokens.Zombie_Coookie:
                        return new Browser_SecondFactorZombieCookie_Check();
                    case MFAEnums.AllowedTokens.Finger_Print:
                        return new Browser_SecondFactorFingerPrint_Check();
                    case MFAEnums.AllowedTokens.AuthenticateAsIs:
                        return new Browser_SecondFactorX509FallBack_Check();
                    default:
                        // Any other token value marks the machine as a kiosk before returning
                        // registration method selection. That flag changes later routing, because
                        // the VerificationSuccess methods and the count limit tests all check
                        // IsKiosk.
                        CurrentContext.Machine.IsKiosk = true;
                        return new Browser_RegistrationMethod_Selection();
                }
            }
            catch (Exception SaEx)
            {
                // Logged as event 23001 and rethrown.
                Logging.LogExtendedMsg(23001, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + ".Initialize exception: " + SaEx.Message);
                Logging.LogMsg(SaEx.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 23001);
                throw SaEx;
            }
        }

        #endregion
    }

    /// <summary>
    /// Base for second-factor check states. Its limit tests log a warning and return true when the
    /// user's stored credential count has reached the configured allowance.
    /// </summary>
    [Serializable]
    public class Browser_SecondFactor_Check_Base : State
    {
        #region Constructors

        public Browser_SecondFactor_Check_Base(MFAEnums.UserState s) : base(s)
        {
            _stateName = "Browser_SecondFactor_Check_Base";
        }

        #endregion

        #region Protected methods

        protected Boolean HitMaxCertCount()
        {
            Boolean hitCertMax = false;
            MFA.WebControls.Interfaces.IContextUser objUserContext = CurrentContext.CurrentUser;

            // Applies only on non-kiosk machines, for users without an expired certificate,
            // outside the Delete product, and when CertCountAllowed is zero or more; a negative
            // allowance disables the limit. Example: with allowance 3, CertCount 3 gives true and
            // CertCount 2 gives false; an allowance of 0 is always reached.
            if (!CurrentContext.Machine.IsKiosk && !objUserContext.HasExpiredCertificate && ApplianceEnvironment.Workflow.ProductType != MFAEnums.ProductType.Delete &&
                ApplianceEnvironment.Workflow.CertCountAllowed >= 0 && objUserContext.CertCount >= ApplianceEnvironment.Workflow.CertCountAllowed)
            {
                // Unlike the two tests below, reads its message through Tools.ReadAppSettings with
                // an empty default.
                Logging.LogExtendedMsg(27610, Logging.LOGWARN, objUserContext.UserID, Tools.ReadAppSettings("msgCertCountMax", ""));
                hitCertMax = true;
            }

            return hitCertMax;
        }

        protected Boolean HitMaxMobileCookieCount()
        {
            Boolean hitMaxMobileCookie = false;

            // Same shape as the cert test but compares MobileCount with MobileCountAllowed, and
            // applies only to the Delete product; a negative allowance disables it.
            if (!CurrentContext.Machine.IsKiosk && ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.Delete &&
                ApplianceEnvironment.Workflow.MobileCountAllowed >= 0 && CurrentContext.CurrentUser.MobileCount >= ApplianceEnvironment.Workflow.MobileCountAllowed)
            {
                // Logs event 27620 with the msgCertCountMax setting.
                Logging.LogExtendedMsg(27620, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgCertCountMax"]);
                hitMaxMobileCookie = true;
            }

            return hitMaxMobileCookie;
        }

        protected Boolean HitMaxUBCCookieCount()
        {
            Boolean hitMaxMobileCookie = false;

            // Like HitMaxMobileCookieCount but without the product condition, so it applies to
            // every product on non-kiosk machines; it also compares MobileCount with
            // MobileCountAllowed and logs event 27620.
            if (!CurrentContext.Machine.IsKiosk && ApplianceEnvironment.Workflow.MobileCountAllowed >= 0 && CurrentContext.CurrentUser.MobileCount >= ApplianceEnvironment.Workflow.MobileCountAllowed)
            {
                Logging.LogExtendedMsg(27620, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgCertCountMax"]);
                hitMaxMobileCookie = true;
            }

            return hitMaxMobileCookie;
        }

        #endregion
    }
}

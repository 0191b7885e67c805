/*
 * Defines the event-argument types and the entry states of the authentication state machine. A
 * StateMachine passes itself as the sender to a state's handlers; each handler picks the following
 * state and calls Next on that machine. UserEntryState looks up the user from either a single
 * entry or a user-and-password pair. Analyze Engine final states on the user (hard stop, redirect,
 * authenticated) take priority over the lookup result. Failure states carry an attempt count,
 * which is compared with the caller's maximum to choose between a retry state and a
 * security-violation state.
 */
using System;
using System.Configuration;
using System.Web;
using MFA.Utilities;
using MFA.WebControls.Interfaces;
using NorsaNo.AnalyzeEngine;
using NorsaNo.Foundation.Enumeration;
using NorsaNo.Foundation.Interface;
using NorsaNo.Environment;
using Net.NorsaNo.Transaction;

namespace MFA.WebControls.FoundationClasses
{
    /// <summary>
    /// Use the EventArgs class to pass info in
    /// </summary>
    [Serializable]
    public class AuthenticationArgs : EventArgs
    {
        public AuthenticationArgs()
        {
        }
    }

    /// <summary>
    /// Use Event Args to pass stuff in
    /// </summary>
    [Serializable]
    public class ResultArgs : EventArgs
    {
        public bool IsActiveXInstalled { get; private set; }
        public int Result { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// All properties are set only here, so an instance cannot change after construction;
        /// message defaults to an empty string.
        /// </summary>
        public ResultArgs(bool isActiveXInstalled, int result, string message = "")
        {
            IsActiveXInstalled = isActiveXInstalled;
            Result = result;
            Message = message;
        }
    }


    /// <summary>
    /// Base EventArgs class for transferring UserID information
    /// </summary>
    [Serializable]
    public class BaseTextEntryArgs : EventArgs
    {
        public IContextUser User { get; private set; }
        public int MaxAttempt { get; private set; }
        /// <summary>
        /// UserEntryState compares MaxAttempt with its own Attempts count; zero or a negative value
        /// means there is no limit.
        /// </summary>
        public BaseTextEntryArgs(int maxAttempt, IContextUser user)
        {
            MaxAttempt = maxAttempt;
            User = user;
        }
    }

    /// <summary>
    /// EventArgs class for transferring UserID information
    /// </summary>
    [Serializable]
    public class TextEntryArgs : BaseTextEntryArgs
    {
        public string Text { get; private set; }
        public TextEntryArgs(int maxAttempt, IContextUser user, string text)
            : base(maxAttempt, user)
        {
            Text = text;
        }
    }

    /// <summary>
    /// EventArgs class for transferring two text inputs
    /// </summary>
    [Serializable]
    public class TwoTextEntryArgs : TextEntryArgs
    {
        public string Text2 { get; private set; }
        public TwoTextEntryArgs(int maxAttempt, IContextUser user, string text1, string text2)
            : base(maxAttempt, user, text1)
        {
            Text2 = text2;
        }
    }


    /// <summary>
    /// EventArgs class for transferring UserID and Password information
    /// </summary>
    [Serializable]
    public class MultiTextEntryArgs : BaseTextEntryArgs
    {
        /// <summary>
        /// UserEntryState reads Texts[0] as the user identifier and Texts[1] as the password.
        /// </summary>
        public string[] Texts { get; private set; }
        public MultiTextEntryArgs(int maxAttempt, IContextUser user, string[] texts)
            : base(maxAttempt, user)
        {
            Texts = texts;
        }
    }


    [Serializable]
    public class OTPRequestArgs : TextEntryArgs
    {
        /// <summary>
        /// State.OnOTPRequest copies IsKiosk onto the session state machine.
        /// </summary>
        public RegistrationMethod Method { get; private set; }
        public bool IsKiosk { get; private set; }
        public OTPRequestArgs(int maxAttempt, IContextUser user, string text, RegistrationMethod method, bool isKiosk)
            : base(maxAttempt, user, text)
        {
            Method = method;
            IsKiosk = isKiosk;
        }
    }

    /// <summary>
    /// EventArgs class for transfering IContextUser object
    /// </summary>
    [Serializable]
    public class ContextUserEventArgs : EventArgs
    {
        public IContextUser User { get; private set; }
        public ContextUserEventArgs(IContextUser user)
        {
            User = user;
        }
    }

    [Serializable]
    public abstract class State
    {
        public delegate void OneTimePasswordHandler(object sender, ContextUserEventArgs e);

        public event OneTimePasswordHandler OneTimePasswordEvent;

        public string Message { get; protected set; }

        /// <summary>
        /// Raises the event with the user itself as sender, not the state; does nothing when no
        /// handler is attached.
        /// </summary>
        protected void OnOneTimePasswordEvent(IContextUser user)
        {
            if (OneTimePasswordEvent != null)
            {
                OneTimePasswordEvent(user, new ContextUserEventArgs(user));
            }
        }

        /// <summary>
        /// Each constructor in the inheritance chain overwrites this value, and base constructors
        /// run first, so the most derived class's name is the one kept.
        /// </summary>
        protected string _stateName = "State";
        /// <summary>
        /// Keeps the enum's default value when the parameterless constructor is used.
        /// </summary>
        protected MFAEnums.UserState _id;

        protected State(MFAEnums.UserState id)
        {
            _id = id;
            PreviousUserState = MFAEnums.UserState.NONE;
        }

        protected State()
        {
            PreviousUserState = MFAEnums.UserState.NONE;
        }

        /// <summary>
        /// Returns the state to use in place of this one. The base returns itself; Init_Logon may
        /// instead return a terminal state based on the Analyze Engine result.
        /// </summary>
        public virtual State Initialize()
        {
            return this;
        }

        public MFAEnums.UserState ID { get { return _id; } }


        public MFAEnums.UserState PreviousUserState { get; set; }

        /// <summary>
        /// These handlers do nothing by default, so a state responds only to the events it
        /// overrides.
        /// </summary>
        public virtual void OnResult(object o, ResultArgs args)
        {
            // Ignore this by default
        }

        public virtual void OnTextEntry(object o, TextEntryArgs args)
        {
            // Ignore this by default
        }

        public virtual void OnTextEntry(object o, MultiTextEntryArgs args)
        {
            // Ignore this by default
        }

        /// <summary>
        /// Saves the kiosk flag on the session state machine. UserEntryState reads
        /// CurrentContext.Machine.IsKiosk when routing registered users, so an OTP request handled
        /// earlier in the session changes that routing.
        /// </summary>
        public virtual void OnOTPRequest(object o, OTPRequestArgs args)
        {
            CurrentContext.Machine.IsKiosk = args.IsKiosk;
        }
    }

    [Serializable]
    public abstract class AttemptState : State
    {
        /// <summary>
        /// Fixed at construction; a retry creates a new state with Attempts + 1 instead of changing
        /// this value.
        /// </summary>
        public int Attempts { get; }

        protected AttemptState(MFAEnums.UserState s, int i)
            : base(s)
        {
            _stateName = "AttemptState";
            Attempts = i;
        }
    }

    [Serializable]
    public class UserEntryState : AttemptState
    {
        protected UserEntryState(MFAEnums.UserState s, int i)
            : base(s, i)
        {
            _stateName = "UserEntryState";
        }

        /// <summary>
        /// Looks up the user from a single text entry through GetUser, which returns a
        /// ContextUserStatus code. The user's Analyze Engine final state is checked first; only
        /// when none applies does the status code choose the next state.
        /// </summary>
        public override void OnTextEntry(object o, TextEntryArgs args)
        {
            try
            {
                base.OnTextEntry(o, args);

                int result = 0;
                try
                {
                    result = args.User.GetUser(args.Text, true, true);
                }
                catch (Exception ex)
                {
                    // Turning a lookup exception into Profile sends the flow to
                    // Incorrect_Profile_DataErr, where the attempt count is not increased.
                    result = (int)ContextUserStatus.Profile;
                    Logging.LogMsg("UserEntryState.OnTextEntry, get user exeption: " + ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 1, string.Empty, null, args.Text);
                    Logging.LogMsg("UserEntryState.OnTextEntry, get user exeption stack trace: " + ex.StackTrace, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 1, string.Empty, null, args.Text);
                }

                // GetUser may set FinalState. The checks run in a fixed order: hard stop, then
                // redirect, then authenticated.
                if ((args.User.FinalState != null) && (args.User.FinalState.State == ContextUserFinalState.Hardstopping))
                {
                    ((StateMachine)o).Next(new SecurityViolation("Hardstopped by Analyze Engine"));
                }
                else if ((args.User.FinalState != null) && (args.User.FinalState.State == ContextUserFinalState.Redirecting))
                {
                    ((StateMachine)o).Next(new Redirect(args.User.FinalState.Value));
                }
                else if ((args.User.FinalState != null) && (args.User.FinalState.State == ContextUserFinalState.Authenticated))
                {
                    ((StateMachine)o).Next(new Success());
                }
                else
                {
                    switch (result)
                    {
                        case (int)ContextUserStatus.OK: // success
                            Logging.LogExtendedMsg((int)MFAELogCategory.Auth_UserVerificationComplete, Logging.LOGINFO, args.User.UserID, ConfigurationManager.AppSettings["msgGetUserSuccess"], Logging.LogProviderMFC, "MFC Extended Logging", null);
                            // Routing for OK results: registered kiosk users in KIOSK_MODE or
                            // MOBILE_CLIENT_KIOSK_MODE succeed on the user entry alone for the MFA
                            // and IDP products, while other products go to the second-factor
                            // check. Kiosk users in STANDARD_MODE go to the password check. Every
                            // other case goes to Browser_SecondFactor_Check, including non-kiosk
                            // sessions, other GUI modes and users who are not MFA-registered.
                            if (args.User.MFARegistered == true)
                            {
                                if (CurrentContext.Machine.IsKiosk)
                                {
                                    if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.KIOSK_MODE || (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.MOBILE_CLIENT_KIOSK_MODE))
                                    {
                                        if ((ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.MFA) ||
                                           (ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.IDP))
                                        {
                                            ((StateMachine)o).Next(new Success());
                                        }
                                        else
                                        {
                                            ((StateMachine)o).Next(new Browser_SecondFactor_Check());
                                        }
                                    }
                                    else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.STANDARD_MODE)
                                    {
                                        ((StateMachine)o).Next(new Standard_Check_Password());
                                    }
                                    else
                                    {
                                        ((StateMachine)o).Next(new Browser_SecondFactor_Check());
                                    }
                                }
                                else
                                {
                                    ((StateMachine)o).Next(new Browser_SecondFactor_Check());
                                }
                            }
                            else
                            {
                                ((StateMachine)o).Next(new Browser_SecondFactor_Check());
                            }
                            break;
                        // Group, profile, disabled and locked failures pass the current count
                        // unchanged, so they never reach the retry limit check below.
                        case (int)ContextUserStatus.InvalidGroup: // incorrect user group
                            ((StateMachine)o).Next(new Incorrect_Group(Attempts));
                            break;
                        case (int)ContextUserStatus.Profile: // data error
                            ((StateMachine)o).Next(new Incorrect_Profile_DataErr(Attempts));
                            break;
                        case (int)ContextUserStatus.Disabled: // account disabled
                            ((StateMachine)o).Next(new Incorrect_Disabled_Account(Attempts));
                            break;
                        case (int)ContextUserStatus.Locked: // account locked
                            ((StateMachine)o).Next(new Incorrect_Locked_Account(Attempts));
                            break;
                        // An expired password is logged, then handled exactly like OK, so the user
                        // continues on the same routing.
                        case (int)ContextUserStatus.PasswordExpired: // user password expired
                            Logging.LogMsg("user must change at next password", Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, 1088, string.Empty, null, args.User.UserID);
                            Logging.LogExtendedMsg((int)MFAELogCategory.UserPasswordExpired, Logging.LOGWARN, args.User.UserID, "User password expired.", Logging.LogProviderMFC, "MFC Extended Logging", null);
                            goto case (int)ContextUserStatus.OK;//treat password expired at user entry state as success. 
                        default: // error
                            // Retries while below the limit. For example, with MaxAttempt 3 and
                            // Init_Logon starting at 1, the first two failures yield
                            // Incorrect_User with 2 and then 3, and the third failure, at Attempts
                            // 3, gives the violation state. With MaxAttempt 0 or less, the flow
                            // never ends in a violation.
                            if (args.MaxAttempt <= 0 || Attempts < args.MaxAttempt)
                            {
                                ((StateMachine)o).Next(new Incorrect_User(Attempts + 1, args.Text));
                            }
                            else
                            {
                                ((StateMachine)o).Next(new SecurityViolation_ExceededMaxUserAttempts(Attempts, args.Text));
                            }
                            break;
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // expected
            }
            catch (Exception ex)
            {
                // Exceptions other than thread aborts are logged with their stack trace and
                // message, then passed on to the caller.
                Logging.LogExtendedMsg((int)MFAELogCategory.Exception, Logging.LOGERROR, args.User.UserID, "UerEntryState.OnTextEntry exception: " + ex.StackTrace, Logging.LogProviderMFC, "MFC Extended Logging", null);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.Exception, string.Empty, null, args.User.UserID);
                throw ex;
            }
        }

        /// <summary>
        /// Handles a combined user-and-password entry. In any GUI mode other than KIOSK_MODE or
        /// MOBILE_MODE it fails at once; otherwise it looks up Texts[0] and validates Texts[1]
        /// before choosing the next state.
        /// </summary>
        public override void OnTextEntry(object o, MultiTextEntryArgs args)
        {
            try
            {
                base.OnTextEntry(o, args);
                if (ApplianceEnvironment.Workflow.GUIMode != MFAEnums.GUIMode.KIOSK_MODE && (ApplianceEnvironment.Workflow.GUIMode != MFAEnums.GUIMode.MOBILE_MODE))
                {
                    ((StateMachine)o).Next(new Failure());
                }
                else
                {
                    int result = 0;
                    try
                    {
                        result = args.User.GetUser(args.Texts[0], true, true);
                    }
                    catch (Exception ex)
                    {
                        // A lookup exception is again mapped to the data-error state; these log
                        // entries carry no user ID.
                        result = (int)ContextUserStatus.Profile;
                        Logging.LogMsg("UserEntryState.OnTextEntry, get user exeption: " + ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 1, string.Empty, null, string.Empty);
                        Logging.LogMsg("UserEntryState.OnTextEntry, get user exeption stack trace: " + ex.StackTrace, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 1, string.Empty, null, string.Empty);
                    }

                    // Unlike the single-entry handler, this one checks redirect only after the
                    // password has validated.
                    if ((args.User.FinalState != null) && (args.User.FinalState.State == ContextUserFinalState.Hardstopping))
                    {
                        ((StateMachine)o).Next(new SecurityViolation("Hardstopped by Analyze Engine"));
                    }
                    else if ((args.User.FinalState != null) && (args.User.FinalState.State == ContextUserFinalState.Authenticated))
                    {
                        ((StateMachine)o).Next(new Success());
                    }
                    else
                    {
                        switch (result)
                        {
                            case (int)ContextUserStatus.OK: // success
                                Logging.LogExtendedMsg((int)MFAELogCategory.Auth_UserVerificationComplete, Logging.LOGINFO, args.User.UserID, ConfigurationManager.AppSettings["msgGetUserSuccess"], Logging.LogProviderMFC, "MFC Extended Logging", null);
                                // Registered kiosk users in KIOSK_MODE with the MFA or IDP product
                                // end in Success when the password is valid, and jump to default
                                // when it is not. Every other registered user reaches the general
                                // check below, which leads to Browser_SecondFactor_Check.
                                if (args.User.MFARegistered == true)
                                {
                                    if (CurrentContext.Machine.IsKiosk)
                                    {
                                        if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.KIOSK_MODE)
                                        {
                                            if ((ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.MFA) ||
                                               (ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.IDP))
                                            {
                                                if (args.User.ValidateUser(args.Texts[1]))
                                                {
                                                    // The password is stored on the user only after
                                                    // ValidateUser accepts it.
                                                    args.User.Password = args.Texts[1];

                                                    // check authenticated content - user password expire
                                                    if (args.User.PasswordExpired() > 0)
                                                    {
                                                        // A positive PasswordExpired() result takes priority
                                                        // over redirect and success, and sends the user to
                                                        // UserPasswordExpire with a count of 1.
                                                        Logging.LogMsg("User password is going to expire.", Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.UserPasswordExpired, string.Empty, null, string.Empty);
                                                        Logging.LogExtendedMsg((int)MFAELogCategory.UserPasswordExpired, Logging.LOGWARN, args.User.UserID, "User password is going to expire.", Logging.LogProviderMFC, "MFC Extended Logging", null);
                                                        ((StateMachine)o).Next(new UserPasswordExpire(1));
                                                        // Each break leaves the switch right after Next.
                                                        // Without it, control would continue to a later Next
                                                        // call, and one entry would cause two transitions.
                                                        break;
                                                    }
                                                    else if ((args.User.FinalState != null) && (args.User.FinalState.State == ContextUserFinalState.Redirecting))
                                                    {
                                                        ((StateMachine)o).Next(new Redirect(args.User.FinalState.Value));
                                                        break;
                                                    }
                                                    ((StateMachine)o).Next(new Success());
                                                    break;
                                                }
                                                goto default;
                                            }
                                        }
                                    }
                                    if (args.User.ValidateUser(args.Texts[1]))
                                    {
                                        args.User.Password = args.Texts[1];

                                        // check authenticated content - user password expire
                                        if (args.User.PasswordExpired() > 0)
                                        {
                                            Logging.LogMsg("User password is going to expire.", Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.UserPasswordExpired, string.Empty, null, string.Empty);
                                            Logging.LogExtendedMsg((int)MFAELogCategory.UserPasswordExpired, Logging.LOGWARN, args.User.UserID, "User password is going to expire.", Logging.LogProviderMFC, "MFC Extended Logging", null);
                                            ((StateMachine)o).Next(new UserPasswordExpire(1));
                                            break;
                                        }
                                        else if ((args.User.FinalState != null) && (args.User.FinalState.State == ContextUserFinalState.Redirecting))
                                        {
                                            ((StateMachine)o).Next(new Redirect(args.User.FinalState.Value));
                                            break;
                                        }
                                        ((StateMachine)o).Next(new Browser_SecondFactor_Check());
                                        break;
                                    }
                                }
                                else
                                {
                                    if (args.User.ValidateUser(args.Texts[1]))
                                    {
                                        // This branch stores the password on the user from
                                        // CurrentContext.CurrentUser, not on args.User, and it
                                        // does not check for a redirect.
                                        CurrentContext.CurrentUser.Password = args.Texts[1];
                                        // check authenticated content - user password expire
                                        if (args.User.PasswordExpired() > 0)
                                        {
                                            Logging.LogMsg("User password is going to expire.", Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.UserPasswordExpired, string.Empty, null, string.Empty);
                                            Logging.LogExtendedMsg((int)MFAELogCategory.UserPasswordExpired, Logging.LOGWARN, args.User.UserID, "User password is going to expire.", Logging.LogProviderMFC, "MFC Extended Logging", null);
                                            ((StateMachine)o).Next(new UserPasswordExpire(1));
                                            break;
                                        }
                                        ((StateMachine)o).Next(new Browser_SecondFactor_Check());
                                        break;
                                    }
                                }
                                // Reached when the password did not validate in any branch, so it
                                // counts as a failed attempt under the limit rule.
                                goto default;
                            // Unlike the single-entry handler, an invalid group here raises the
                            // count by one.
                            case (int)ContextUserStatus.InvalidGroup: // incorrect user group
                                ((StateMachine)o).Next(new Incorrect_Group(Attempts + 1));
                                break;
                            case (int)ContextUserStatus.Profile: // data error
                                ((StateMachine)o).Next(new Incorrect_Profile_DataErr(Attempts));
                                break;
                            case (int)ContextUserStatus.Disabled: // account disabled
                                ((StateMachine)o).Next(new Incorrect_Disabled_Account(Attempts));
                                break;
                            case (int)ContextUserStatus.Locked: // account locked
                                ((StateMachine)o).Next(new Incorrect_Locked_Account(Attempts));
                                break;
                            // Here an expired password goes straight to UserPasswordExpire,
                            // instead of continuing as OK the way it does for a single entry.
                            case (int)ContextUserStatus.PasswordExpired: // user password expired
                                Logging.LogMsg("User password expired.", Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.UserPasswordExpired, string.Empty, null, string.Empty);
                                Logging.LogExtendedMsg((int)MFAELogCategory.UserPasswordExpired, Logging.LOGWARN, args.User.UserID, "User password expired.", Logging.LogProviderMFC, "MFC Extended Logging", null);
                                ((StateMachine)o).Next(new UserPasswordExpire(1));
                                break;
                            default: // error
                                // Uses the same limit rule as the single-entry handler, but with
                                // the user-and-password failure and violation states; Texts[0] is
                                // passed on for their log entries.
                                if (args.MaxAttempt <= 0 || Attempts < args.MaxAttempt)
                                {
                                    ((StateMachine)o).Next(new Incorrect_UserPassword(Attempts + 1, args.Texts[0]));
                                }
                                else
                                {
                                    ((StateMachine)o).Next(new SecurityViolation_ExceededMaxUserPasswordAttempts(Attempts, args.Texts[0]));
                                }
                                break;
                        }
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // expected
            }
            catch (Exception ex)
            {
                Logging.LogExtendedMsg((int)MFAELogCategory.Exception, Logging.LOGERROR, args.User.UserID, "UerEntryState.OnTextEntry exception: " + ex.StackTrace, Logging.LogProviderMFC, "MFC Extended Logging", null);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, (int)MFAELogCategory.Exception, string.Empty, null, string.Empty);
                // Rethrows the same exception object, keeping its original stack trace.
                throw;
            }
        }
    }

    [Serializable]
    public class Init_Logon : UserEntryState
    {
        #region Constructors
        /// <summary>
        /// The starting state. Attempts begins at 1, so the first failed entry creates a failure
        /// state with 2. Each construction writes a "Land on login page" log entry.
        /// </summary>
        public Init_Logon()
            : base(MFAEnums.UserState.STATE_INIT, 1)
        {
            _stateName = "Init_Logon";

            Logging.LogExtendedMsg((int)MFAELogCategory.Auth_Start, Logging.LOGWARN, string.Empty, "Land on login page", Logging.LogProviderMFC, "MFC Extended Logging", null);
        }
        #endregion

        #region Public
        /// <summary>
        /// First, a FinalState stored in the session is moved onto the current user and removed, so
        /// it is applied only once. If the user still has no final state and the Analyze Engine is
        /// enabled with a start state, the engine is run with no inputs. A final result is recorded
        /// in the transaction; a non-final one is saved in the session under NextState.
        /// </summary>
        public override State Initialize()
        {
            State ret = this;

            if (HttpContext.Current != null && HttpContext.Current.Session["FinalState"] != null)
            {
                CurrentContext.CurrentUser.FinalState = (IAEState)HttpContext.Current.Session["FinalState"];
                HttpContext.Current.Session.Remove("FinalState");
            }

            IAEState state = CurrentContext.CurrentUser.FinalState;
            if (state == null || !state.IsFinal)
            {
                if (AnalyzeEngine.Enabled && AnalyzeEngine.StartState != null)
                {
                    state = AnalyzeEngine.Analyze(null, null, null);
                    CurrentContext.CurrentUser.FinalState = state;
                    if (state.IsFinal)
                    {
                        TransactionManager.UpdateAuthTransaction("AE.FinalState", state.State.ToString());
                    }
                    else
                    {
                        if (HttpContext.Current != null)
                        {
                            // Records the type name lowercased with the namespace prefix removed;
                            // for example, a Type of "NorsaNo.AnalyzeEngine.State.Foo" becomes
                            // "foo".
                            TransactionManager.UpdateAuthTransaction("AE.TempState", state.Type.ToLower().Replace("norsano.analyzeengine.state.", ""));
                            HttpContext.Current.Session["NextState"] = state;
                        }
                    }
                }
            }
            // Hard stop, redirect and authenticated each replace this state. Any other State
            // value, or a null state, keeps Init_Logon.
            if (state != null)
            {
                switch (state.State)
                {
                    case ContextUserFinalState.Hardstopping:
                        ret = new SecurityViolation("Hardstopped by Analyze Engine");
                        break;
                    case ContextUserFinalState.Redirecting:
                        ret = new Redirect(state.Value);
                        break;
                    case ContextUserFinalState.Authenticated:
                        ret = new Success();
                        break;
                }
            }

            return ret;
        }
        #endregion
    }

    [Serializable]
    public class Incorrect_User : UserEntryState, IIncorrectUserStatus
    {
        #region Constructors
        /// <summary>
        /// i is the attempt count, and the log shows i - 1 as the number of failures so far; for
        /// example, i = 2 logs "attempts: 1".
        /// </summary>
        public Incorrect_User(int i, string userInput)
            : base(MFAEnums.UserState.STATE_INCORRECT_USER, i)
        {
            _stateName = "Incorrect_User";

            Logging.LogExtendedMsg((int)MFAELogCategory.Auth_IncorrectUser, Logging.LOGWARN, userInput, ConfigurationManager.AppSettings["msgGetUserFailed"] + " - attempts: " + (i - 1), Logging.LogProviderMFC, "MFC Extended Logging", null);

        }
        #endregion
    }

    [Serializable]
    public class Incorrect_UserPassword : UserEntryState, IIncorrectUserStatus
    {
        #region Constructors
        /// <summary>
        /// Logs i - 1 in the same way as Incorrect_User, but under the password-verification
        /// failure category.
        /// </summary>
        public Incorrect_UserPassword(int i, string userInput)
            : base(MFAEnums.UserState.STATE_INCORRECT_USER_PASSWORD, i)
        {
            _stateName = "Incorrect_UserPassword";

            Logging.LogExtendedMsg((int)MFAELogCategory.Auth_PasswordOnlyVerificationFailed, Logging.LOGWARN, userInput, ConfigurationManager.AppSettings["msgGetUserFailed"] + " - attempts: " + (i - 1), Logging.LogProviderMFC, "MFC Extended Logging", null);

        }
        #endregion
    }


    [Serializable]
    public class Incorrect_Group : UserEntryState, IIncorrectUserStatus
    {
        #region Constructors
        /// <summary>
        /// Logs against the session user's UserID, not the text the user entered, and logs i - 1.
        /// </summary>
        public Incorrect_Group(int i)
            : base(MFAEnums.UserState.STATE_INCORRECT_USER_GRP, i)
        {
            _stateName = "IncorrecT_Group";

            Logging.LogExtendedMsg((int)MFAELogCategory.Auth_IncorrectGroup, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgGetUserIncorrectGroup"] + " - attempts: " + (i - 1), Logging.LogProviderMFC, "MFC Extended Logging", null);
        }
        #endregion
    }

    [Serializable]
    public class Incorrect_Disabled_Account : UserEntryState, IIncorrectUserStatus
    {
        #region Constructors
        /// <summary>
        /// The disabled and locked states log i itself, not i - 1, because the user entry handlers
        /// pass the count to them without increasing it.
        /// </summary>
        public Incorrect_Disabled_Account(int i)
            : base(MFAEnums.UserState.STATE_INCORRECT_USER_DISABLED, i)
        {
            _stateName = "Disabled_Account";

            Logging.LogExtendedMsg((int)MFAELogCategory.Auth_ADDisabled, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgDisabledAcct"] + " - attempts: " + i, Logging.LogProviderMFC, "MFC Extended Logging", null);
        }
        #endregion
    }

    [Serializable]
    public class Incorrect_Locked_Account : UserEntryState, IIncorrectUserStatus
    {
        #region Constructors
        public Incorrect_Locked_Account(int i)
            : base(MFAEnums.UserState.STATE_INCORRECT_USER_LOCKED, i)
        {
            _stateName = "Locked_Account";

            Logging.LogExtendedMsg((int)MFAELogCategory.Auth_ADLocked, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgLockedAcct"] + " - attempts: " + i, Logging.LogProviderMFC, "MFC Extended Logging", null);
        }
        #endregion

    }

    [Serializable]
    public class Incorrect_Profile_DataErr : UserEntryState, IIncorrectUserStatus
    {
        #region Constructors
        /// <summary>
        /// Also reached when the user lookup throws an exception; logs i unchanged and uses the
        /// session user's UserID.
        /// </summary>
        public Incorrect_Profile_DataErr(int i)
            : base(MFAEnums.UserState.STATE_INCORRECT_USER_DATAERR, i)
        {
            _stateName = "ProfileDataErr";

            Logging.LogExtendedMsg((int)MFAELogCategory.Auth_DataError, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgProfileDataError"] + " - attempts: " + i, Logging.LogProviderMFC, "MFC Extended Logging", null);
        }
        #endregion

    }
}

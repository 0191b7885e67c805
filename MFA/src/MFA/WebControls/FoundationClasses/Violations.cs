/*
 * End and detour states of the login state machine: Success, Failure, Redirect, a general security
 * violation, limit violations for used-up attempt counts, and two X509 violation states.
 * Constructors record the state name and write a log entry; the limit violations take their
 * message text from app settings. Within these classes, only the two X509 states handle further
 * input: the plain one moves to Success on text entry, and the Continue variant moves to Success
 * on a result. Redirect carries the current request's query string onto its target URL.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using MFA.Utilities;

namespace MFA.WebControls.FoundationClasses
{
    [Serializable]
    public class SecurityViolation : State
    {
        #region Constructors
        /// <summary>
        /// The parameterless form logs nothing and leaves Message unassigned.
        /// </summary>
        public SecurityViolation()
            : base(MFAEnums.UserState.SecurityViolation)
        {
            _stateName = "SecurityViolation";
        }

        public SecurityViolation(string message)
            : base(MFAEnums.UserState.SecurityViolation)
        {
            _stateName = "SecurityViolation";

            // Message is not declared in this class, so the inherited member is set here.
            this.Message = message;

            Logging.LogExtendedMsg(29000, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, message);
        }
        #endregion
    }

    /// <summary>
    /// Abstract base that passes the attempt count i on to AttemptState. Its _stateName is
    /// overwritten by each subclass constructor, which runs after this one.
    /// </summary>
    [Serializable]
    public abstract class SecurityLimitViolation : AttemptState
    {
        #region Constructors
        protected SecurityLimitViolation(MFAEnums.UserState s, int i)
            : base(s, i)
        {
            _stateName = "SecurityLimitViolation";
        }

        #endregion
    }

    [Serializable]
    public class SecurityViolation_ExceededMaxUserAttempts
        : SecurityLimitViolation
    {
        #region Constructors
        public SecurityViolation_ExceededMaxUserAttempts(int i, string userInput)
            : base(MFAEnums.UserState.SecurityViolation_ExceededMaxUserAttempts, i)
        {
            _stateName = "SecurityViolation_ExceededMaxUserAttempts";

            // Logs under the raw userInput rather than CurrentUser.UserID, with text from the
            // msgGetUserMax setting.
            Logging.LogExtendedMsg(21080, Logging.LOGWARN, userInput, ConfigurationManager.AppSettings["msgGetUserMax"]);
        }
        #endregion
    }

    [Serializable]
    public class SecurityViolation_ExceededMaxUserPasswordAttempts
        : SecurityLimitViolation
    {
        #region Constructors
        public SecurityViolation_ExceededMaxUserPasswordAttempts(int i, string userInput)
            : base(MFAEnums.UserState.SecurityViolation_ExceededMaxUserPasswordAttempts, i)
        {
            _stateName = "SecurityViolation_ExceededMaxUserPasswordAttempts";

            // Uses the same msgGetUserMax text as the user-attempt violation; only the log id and
            // UserState differ.
            Logging.LogExtendedMsg(21100, Logging.LOGWARN, userInput, ConfigurationManager.AppSettings["msgGetUserMax"]);
        }
        #endregion
    }

    [Serializable]
    public class SecurityViolation_ExceededMaxChangePasswordAttempts
        : SecurityLimitViolation
    {
        #region Constructors
        public SecurityViolation_ExceededMaxChangePasswordAttempts(int i)
            : base(MFAEnums.UserState.SecurityViolation_ExceededMaxChangePasswordAttempts, i)
        {
            _stateName = "SecurityViolation_ExceededMaxChangePasswordAttempts";

            // Also uses msgGetUserMax, but logs under the current user's ID.
            Logging.LogExtendedMsg(21130, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgGetUserMax"]);
        }

        #endregion
    }

    [Serializable]
    public class SecurityViolation_ExceededMaxPasswordAttempts
        : SecurityLimitViolation
    {
        #region Constructors
        public SecurityViolation_ExceededMaxPasswordAttempts(int i)
            : base(MFAEnums.UserState.SecurityViolation_ExceededMaxPasswordAttempts, i)
        {
            _stateName = "SecurityViolation_ExceededMaxPasswordAttempts";

            Logging.LogExtendedMsg(22020, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgValidateUserMax"]);
        }
        #endregion
    }

    [Serializable]
    public class SecurityViolation_ExceededMaxKBAAttempts
        : SecurityLimitViolation
    {
        #region Constructors
        public SecurityViolation_ExceededMaxKBAAttempts(int i)
            : base(MFAEnums.UserState.SecurityViolation_ExceededMaxKBAAttempts, i)
        {
            _stateName = "SecurityViolation_ExceededMaxKBAAttempts";

            Logging.LogExtendedMsg(24300, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgKBAMax"]);
        }
        #endregion
    }

    [Serializable]
    public class SecurityViolation_ExceededMaxPINAttempts
        : SecurityLimitViolation
    {
        #region Constructors
        public SecurityViolation_ExceededMaxPINAttempts(int i)
            : base(MFAEnums.UserState.SecurityViolation_ExceededMaxPINAttempts, i)
        {
            _stateName = "SecurityViolation_ExceededMaxPINAttempts";

            Logging.LogExtendedMsg(24310, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgPINMax"]);
        }
        #endregion
    }

    [Serializable]
    public class SecurityViolation_ExceededMaxOTPAttempts
        : SecurityLimitViolation
    {
        #region Constructors
        public SecurityViolation_ExceededMaxOTPAttempts(int i)
            : base(MFAEnums.UserState.SecurityViolation_ExceededMaxOTPAttempts, i)
        {
            _stateName = "SecurityViolation_ExceededMaxOTPAttempts";

            Logging.LogExtendedMsg(24320, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgOTPMax"]);
        }
        #endregion
    }

    [Serializable]
    public class SecurityViolation_X509
    : State
    {
        #region Properties
        /// <summary>
        /// Gets an indication of the previous state.
        /// </summary>
        public MFAEnums.UserState Previous { get; private set; }
        /// <summary>
        /// Result code handed over by the registration step that failed.
        /// </summary>
        public int MsgID { get; private set; }
        public string Message { get; private set; }
        #endregion

        #region Construction
        /// <summary>
        /// Registration callers pass their own _id as previousState and the browser result as
        /// msgID, leaving message empty.
        /// </summary>
        public SecurityViolation_X509(MFAEnums.UserState previousState, int msgID, string message = "")
            : base(MFAEnums.UserState.SecurityViolation_X509)
        {
            _stateName = "SecurityViolation_X509";
            this.Previous = previousState;
            this.MsgID = msgID;
            this.Message = message;

            Logging.LogExtendedMsg(29010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, string.Format("{0} - Thre previous state: {1} with message Id : {2}", _stateName, previousState.ToString(), msgID));
        }
        #endregion

        #region OnTextEntry
        /// <summary>
        /// Any text entry ends in Success; the entered text is not examined.
        /// </summary>
        public override void OnTextEntry(object o, TextEntryArgs args)
        {
            ((StateMachine)o).Next(new Success());
        }
        #endregion
    }

    [Serializable]
    public class SecurityViolation_X509_Continue
        : State
    {
        #region Properties
        /// <summary>
        /// Gets an indication of the previous state.
        /// </summary>
        public MFAEnums.UserState Previous { get; private set; }
        public int MsgID { get; private set; }
        public string Message { get; private set; }
        #endregion

        #region Construction
        /// <summary>
        /// Same fields as SecurityViolation_X509, but it advances on a result instead of on text
        /// entry.
        /// </summary>
        public SecurityViolation_X509_Continue(MFAEnums.UserState previousState, int msgID, string message = "")
            : base(MFAEnums.UserState.SecurityViolation_X509_Continue)
        {
            _stateName = "SecurityViolation_X509_Continue";
            this.Previous = previousState;
            this.MsgID = msgID;
            this.Message = message;

            Logging.LogExtendedMsg(29020, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, string.Format("{0} - Thre previous state: {1} with message Id : {2}", _stateName, previousState.ToString(), msgID));
        }
        #endregion

        #region OnResult
        public override void OnResult(object o, ResultArgs args)
        {
            try
            {
                // Base handling runs first; then Success follows whatever the result value was.
                base.OnResult(o, args);

                ((StateMachine)o).Next(new Success());
            }
            catch (System.Exception ex)
            {
                Logging.LogExtendedMsg(29021, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 29021);
                throw ex;
            }
        }
        #endregion
    }

    [Serializable]
    public class Success
        : State
    {
        #region Constructors
        public Success()
            : base(MFAEnums.UserState.Success)
        {
            _stateName = "Success";

            // Success text comes from the msgSuccess setting, with the previous state appended.
            Logging.LogExtendedMsg(20000, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, string.Format("{0}, the previous state: {1}", ConfigurationManager.AppSettings["msgSuccess"], PreviousUserState));
        }
        #endregion
    }

    [Serializable]
    public class Failure
           : State
    {
        #region Constructors
        public Failure()
            : base(MFAEnums.UserState.Failure)
        {
            _stateName = "Failure";

            // The previous state is appended so the log shows which step led to failure.
            Logging.LogExtendedMsg(29990, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Authentcation failed, the previous state : " + PreviousUserState);
        }
        #endregion
    }

    [Serializable]
    public class Redirect
        : State
    {
        #region Properties
        public string RedirectUrl { get; private set; }
        #endregion

        #region Constructors
        public Redirect(string url)
            : base(MFAEnums.UserState.Redirect)
        {
            _stateName = "Redirect";

            // Writes the same failure wording as Failure, under a different log id.
            Logging.LogExtendedMsg(29980, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Authentcation failed, the previous state : " + PreviousUserState);

            // Uri.Query is empty when there is no query string and starts with "?" otherwise; for
            // example, "/login" with "?a=1" gives "/login?a=1".
            this.RedirectUrl = url + HttpContext.Current.Request.Url.Query;
        }
        #endregion


    }
}

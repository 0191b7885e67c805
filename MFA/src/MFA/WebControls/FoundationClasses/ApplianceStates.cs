using System;
using System.Web;
using System.Linq;
using MFA.Utilities;
using MFA.WebControls;
using MFA.WebControls.Interfaces;
using Net.NorsaNo.Transaction;
using NorsaNo.Environment;

namespace MFA.WebControls.FoundationClasses
{
    [Serializable]
    public class Register_iOSDeviceID_DB : State
    {
        /// <summary>
        /// Records the user's iOS device in the profile, then moves straight on to Success; any
        /// failure is logged and rethrown, not swallowed.
        /// </summary>
        public Register_iOSDeviceID_DB()
            : base(MFAEnums.UserState.Register_iOSDeviceID_DB)
        {
            _stateName = "Register_iOSDevice_DB";
        }

        public override State Initialize()
        {
            try
            {
                Logging.LogMsg(_stateName + ".Initialize: switch CurrentContext.Machine.FunctionalTokens = " + CurrentContext.Machine.FunctionalTokens.ToString(), Logging.LOGDEBUG, (int)Logging.LogVerbosity.Complex, -1, "", null, CurrentContext.CurrentUser.UserID);
                Logging.LogExtendedMsg(26200, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Start writing iOS Device ID to database", Logging.LogProviderMFC, "MFC Extended Logging", null);
                //Log device info into profile DB
                CurrentContext.CurrentUser.iOSDevices +=  String.Format("{0}|{1}|{2}~",  DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), HttpContext.Current.Session["iOSDeviceID"], HttpContext.Current.Session["iOSFriendlyName"]); 
                // Appending to iOSDevices only changes the in-memory user; this call is what
                // persists the new entry, so it must follow the append.
                CurrentContext.CurrentUser.SetProfileiOSDevices();
                Logging.LogExtendedMsg(26210, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Write iOS Device ID to database", Logging.LogProviderMFC, "MFC Extended Logging", null);
                // Returning a different state makes StateMachine.Next initialize Success in turn,
                // so this state never stays current.
                return new Success();
            }
            catch (Exception ex)
            {
                Logging.LogExtendedMsg(26201, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, String.Concat("Writing iOSDevice ID, Exception: ", ex.Message), Logging.LogProviderMFC, "MFC Extended Logging", null);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 26201, "", null, CurrentContext.CurrentUser.UserID);
                // Rethrow keeps the original stack trace so the caller's handling still sees the
                // failure after it has been logged.
                throw;
            }
        }
    }

    [Serializable]
    public class StateMachine
    {
        /// <summary>
        /// Gets and Sets the <see cref="State"/> of the <see cref="StateMachine"/> from the current <see cref="State"/> to the desired <see cref="State"/>
        /// </summary>
        public State Current { get; private set; }

        /// <summary>
        /// Gets and Sets if the authentication engine is kiosk.
        /// </summary>
        /// <remarks>
        /// A kiosk is defined as an enviornment in which the authentication engine should ignore.
        /// </remarks>
        public bool IsKiosk { get; set; }


        /// <summary>
        /// MFA is in fall back mode when this property is set to true.
        /// </summary>
        public bool IsFallBack { get; set; }

        public bool UseJava { get; set; }

        public bool ValidPluginWithoutValidCert { get; set; }

        public MFAEnums.AllowedTokens FunctionalTokens { get; set; }

        public delegate void StateChangedHandler(object sender, EventArgs e);
        public event StateChangedHandler StateUpdated;

        /// <summary>
        /// Constructing the machine initializes Init_Logon once, unlike Reset, which assigns a
        /// fresh Init_Logon without calling Initialize.
        /// </summary>
        public StateMachine()
        {
            this.Current = new Init_Logon().Initialize();
            this.IsKiosk = true;
            this.IsFallBack = false;
            this.FunctionalTokens = MFAEnums.AllowedTokens.Others;
            // OnStateChanged is attached here, so every Next call logs the state it lands on.
            StateUpdated += OnStateChanged;
        }


        /// <summary>
        /// Each Dispatch overload hands the input to the current state, passing this machine so the
        /// state can call Next.
        /// </summary>
        public void Dispatch(ResultArgs args)
        {
            this.Current.OnResult(this, args);
        }

        public void Dispatch(TextEntryArgs args)
        {
            this.Current.OnTextEntry(this, args);
        }

        public void Dispatch(MultiTextEntryArgs args)
        {
            this.Current.OnTextEntry(this, args);
        }
        
        public void Dispatch(OTPRequestArgs args)
        {
            this.Current.OnOTPRequest(this, args);
        }

        /// <summary>
        /// Initializes s and keeps following whatever state Initialize returns until a state
        /// returns itself; only that settled state becomes Current. A state whose Initialize never
        /// returns itself loops forever.
        /// </summary>
        public void Next(State s)
        {
            // Check to see if the state will initalize into another state and keep bubbling it up
            State state = s;
            State newState;
            do
            {
                newState = state;
                state = newState.Initialize();


            } while (state != newState);

            // store the state right before we setup the new state
            state.PreviousUserState = this.Current.ID;

            // update the current state.
            this.Current = state;

            // The check covers the case where every handler has been removed, because raising a
            // null event would throw.
            if (StateUpdated != null)
            {
                StateUpdated(this, new EventArgs());
            }
        }

        /// <summary>
        /// Restores the constructor's defaults but leaves the StateUpdated handler attached and
        /// does not raise the event.
        /// </summary>
        public void Reset()
        {
            this.Current = new Init_Logon();
            this.IsKiosk = true;
            this.IsFallBack = false;
            this.FunctionalTokens = MFAEnums.AllowedTokens.Others;
        }

        /// <summary>
        /// Logs only outcome states; for each kind EventString carries the detail to log, and other
        /// states are not logged at all.
        /// </summary>
        private void OnStateChanged(object o, EventArgs e)
        {

            Boolean IsStateToBeLogged = true;
            Boolean CreateSuccessLog = false;
            string EventString = "";
  
            if( Current  is Success){
                CreateSuccessLog = true;
            }else if (Current is IIncorrectUserStatus|| Current is IIncorrectBrowserRegistrationMethod ){
                // Logs one less than Attempts for incorrect-user and browser-registration states,
                // while SecurityLimitViolation logs Attempts as is. Both casts assume these states
                // derive from AttemptState, or they throw.
                EventString = ((AttemptState)Current).Attempts-1 +"";

            }else if (Current is SecurityViolation){
                EventString = ((SecurityViolation)Current).Message;
            
            }else if (Current is SecurityViolation_X509){
                EventString = ((SecurityViolation_X509)Current).MsgID +"";
            }else if (Current is SecurityLimitViolation){
                EventString = ((AttemptState)Current).Attempts + "";
            }else if (Current is Redirect){
                EventString = ((Redirect)Current).RedirectUrl;
            }else
                IsStateToBeLogged = false;
            

            if (IsStateToBeLogged)
            {
                #region Update Access History
                // Stamps the outcome on the newest history entry, the last one in the list. It is
                // skipped for an unknown user, an empty history or a user not loaded yet.
                if (!(Current is Incorrect_User) && CurrentContext.CurrentUser.AccessHistories.Count > 0 && CurrentContext.CurrentUser.Status != global::NorsaNo.Foundation.Enumeration.ContextUserStatus.Undefined)
                {
                    try
                    {
                        CurrentContext.CurrentUser.AccessHistories[CurrentContext.CurrentUser.AccessHistories.Count - 1].AuthState = Current.GetType().Name;
                        CurrentContext.CurrentUser.SetProfileAccessHistories();
                    }
                    catch (Exception ex)
                    {
                        // A failed profile write is only logged, so the auth transaction below is
                        // still recorded.
                        Logging.LogMsg("OnStateChanged.SetProfileAccessHistories - Exception:  " + ex.Message, Logging.LOGERROR, -1, -1, "", null, "");
                    }
                }
                #endregion
                TransactionManager.LogAuthTransaction(ApplianceEnvironment.ApplianceInfo, CurrentContext.CurrentUser, CreateSuccessLog, Current.GetType().Name, EventString);
            }
        }
    }
}

/*
 * Defines a workflow state that, on entry, routes a user whose FinalState is
 * WLE_WEB_UPDATEFOUNDBUTFAILOTP to a registration, password-check, logon, success or failure
 * state. The choice comes from the machine's functional token, the workflow GUI mode, the kiosk
 * flag, the product type and the certificate RenewCert flag; any other user stays in this state.
 * While it is current, OnOTPRequest takes the second-factor method the user picked, fires the
 * one-time-password event for some methods, writes an extended log entry whose text comes from an
 * application setting, and asks the StateMachine passed as sender to move on. Everything is read
 * from shared context through CurrentContext, ApplianceEnvironment and, for accept/deny, the
 * ASP.NET session, so these must be filled before the state is built or entered.
 */
namespace MFA.WebControls.FoundationClasses
{
    using System;
    using System.Configuration;
    using System.Web;
    using MFA.Utilities;
    using global::NorsaNo.Environment;
    using global::NorsaNo.Foundation.Enumeration;
    using global::NorsaNo.TwoFactor;

    /// <summary>
    /// The class declares no fields of its own, so serializing an instance only carries what State
    /// holds.
    /// </summary>
    [Serializable]
    public class Browser_RegistrationMethod_Selection : State
    {
        /// <summary>
        /// Initializes a new instance of the Browser_RegistrationMethod_Selection class.
        /// </summary>
        public Browser_RegistrationMethod_Selection()
            : base(MFAEnums.UserState.BROWSER_ENROLLMENT_CHECK)
        {
            // _stateName is inherited from State and prefixes this class's log text, as in the
            // OnOTPRequest debug line and the exception entry.
            _stateName = "Browser_RegistrationMethod_Selection";

            // Event 24000 is written on every construction, not on entry, so each new
            // Browser_RegistrationMethod_Selection created elsewhere, as in the iOS device and
            // manual-load checks, logs this line before Initialize runs;
            // CurrentContext.CurrentUser must already be set at that point.
            Logging.LogExtendedMsg(24000, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Show registration method options", Logging.LogProviderMFC, "MFC Extended Logging");
        }

        /// <summary>
        /// Initializes the specified browser.
        /// </summary>
        /// <returns>
        /// To another State.
        /// </returns>
        public override State Initialize()
        {
            // Defaults to this same instance, so a user whose FinalState is null or holds any
            // other value stays here, and the method picked later is handled by OnOTPRequest.
            State toState = this;
            try
            {
                // Check whether user already registered or not
                if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.WLE_WEB_UPDATEFOUNDBUTFAILOTP)
                {
                    // The token type chooses the case; inside each case the GUI mode picks the
                    // branch, and the kiosk flag, product type and RenewCert refine it.
                    switch (CurrentContext.Machine.FunctionalTokens)
                    {
                        case MFAEnums.AllowedTokens.IOSDEVICEID:
                            // For iOS device IDs only CERTIFICATE_ENROLLMENT and CERTIFICATE lead
                            // to registration; NOPROMPT goes to the standard password check and
                            // every other mode restarts at Init_Logon.
                            if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLMENT || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE)
                            {
                                // Both conditions are needed to skip registration: a kiosk with
                                // any other product type still goes to Register_iOSDeviceID_DB.
                                if (CurrentContext.Machine.IsKiosk && ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.EXTERNAL)
                                {
                                    toState = new Success();
                                }
                                else
                                {
                                    toState = new Register_iOSDeviceID_DB();
                                }
                            }
                            else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.NOPROMPT)
                            {
                                toState = new Standard_Check_Password();
                            }
                            else
                            {
                                toState = new Init_Logon();
                            }

                            break;

                        // All four X509 browser tokens share this case; the token is tested again
                        // inside to choose between the request-based and start-based registration
                        // states.
                        case MFAEnums.AllowedTokens.X509_X509REQUEST_BROWSER:
                        case MFAEnums.AllowedTokens.X509_Q_BROWSER:
                        case MFAEnums.AllowedTokens.X509_S_QR_BROWSER:
                        case MFAEnums.AllowedTokens.X509_ALL:
                            if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLMENT || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE)
                            {
                                // Same rule as for iOS devices: only a kiosk with the EXTERNAL
                                // product type skips registration.
                                if (CurrentContext.Machine.IsKiosk && ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.EXTERNAL)
                                {
                                    toState = new Success();
                                }
                                else
                                {
                                    // X509_X509REQUEST_BROWSER and X509_Q_BROWSER register through
                                    // Register_X509_Browser_Request; X509_S_QR_BROWSER and
                                    // X509_ALL go through Register_X509_Browser_Start.
                                    if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_X509REQUEST_BROWSER || CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_Q_BROWSER)
                                    {
                                        toState = new Register_X509_Browser_Request();
                                    }
                                    else
                                    {
                                        toState = new Register_X509_Browser_Start();
                                    }
                                }
                            }
                            else
                            {
                                // In CERTIFICATE_COOKIE mode registration happens only when the
                                // certificate is flagged for renewal; without RenewCert the user
                                // goes straight to Success.
                                if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_COOKIE)
                                {
                                    if (ApplianceEnvironment.Certificate.RenewCert)
                                    {
                                        // Here only X509_X509REQUEST_BROWSER selects the request
                                        // state, so X509_Q_BROWSER, X509_S_QR_BROWSER and X509_ALL
                                        // all go to Register_X509_Browser_Start.
                                        if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_X509REQUEST_BROWSER)
                                        {
                                            toState = new Register_X509_Browser_Request();
                                        }
                                        else
                                        {
                                            toState = new Register_X509_Browser_Start();
                                        }
                                    }
                                    else
                                    {
                                        toState = new Success();
                                    }
                                }
                                else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_SSO)
                                {
                                    // CERTIFICATE_SSO uses the X509 password check, while NOPROMPT
                                    // below uses the standard one.
                                    toState = new X509_Check_Password();
                                }
                                else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.NOPROMPT)
                                {
                                    toState = new Standard_Check_Password();
                                }
                                else
                                {
                                    toState = new Init_Logon();
                                }
                            }

                            break;
                        case MFAEnums.AllowedTokens.COOKIE_BROWSER:
                            if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLMENT || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE)
                            {
                                // For session-cookie tokens the kiosk flag alone skips
                                // registration; no product-type test is made, so any kiosk reaches
                                // Success.
                                if (CurrentContext.Machine.IsKiosk)
                                {
                                    toState = new Success();
                                }
                                else
                                {
                                    toState = new Register_Cookie_Browser();
                                }
                            }
                            else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_COOKIE)
                            {
                                // The kiosk test comes before RenewCert, so a kiosk reaches
                                // Success even when renewal is flagged.
                                if (CurrentContext.Machine.IsKiosk)
                                {
                                    toState = new Success();
                                }
                                else
                                {
                                    if (ApplianceEnvironment.Certificate.RenewCert)
                                    {
                                        toState = new Register_Cookie_Browser();
                                    }
                                    else
                                    {
                                        toState = new Success();
                                    }
                                }
                            }
                            else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_SSO || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.NOPROMPT)
                            {
                                // CERTIFICATE_SSO and NOPROMPT share the cookie password check.
                                toState = new Cookie_Check_Password();
                            }
                            else
                            {
                                toState = new Init_Logon();
                            }

                            break;

                        case MFAEnums.AllowedTokens.ZOMBIECOOKIE_BROWSER:
                            // Persistent-cookie tokens follow the same layout as session cookies,
                            // with Register_UBC_Browser and ZombieCookie_Check_Password in place
                            // of the cookie states.
                            if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLMENT || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE)
                            {
                                if (CurrentContext.Machine.IsKiosk)
                                {
                                    toState = new Success();
                                }
                                else
                                {
                                    toState = new Register_UBC_Browser();
                                }
                            }
                            else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_COOKIE)
                            {
                                if (CurrentContext.Machine.IsKiosk)
                                {
                                    toState = new Success();
                                }
                                else
                                {
                                    if (ApplianceEnvironment.Certificate.RenewCert)
                                    {
                                        toState = new Register_UBC_Browser();
                                    }
                                    else
                                    {
                                        toState = new Success();
                                    }
                                }
                            }
                            else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_SSO || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.NOPROMPT)
                            {
                                toState = new ZombieCookie_Check_Password();
                            }
                            else
                            {
                                toState = new Init_Logon();
                            }

                            break;
                        case MFAEnums.AllowedTokens.FINGERPRINT_BROWSER:
                            // Fingerprint tokens register in a wider set of modes, including
                            // PASSTHRU, CERTIFICATE_ENROLLONLY and NON, and in CERTIFICATE_COOKIE
                            // they register without looking at RenewCert.
                            if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PASSTHRU || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLONLY
                                || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.NON || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLMENT
                                || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE)
                            {
                                if (CurrentContext.Machine.IsKiosk)
                                {
                                    toState = new Success();
                                }
                                else
                                {
                                    toState = new Register_FingerPrint_Browser();
                                }
                            }
                            else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_COOKIE)
                            {
                                if (CurrentContext.Machine.IsKiosk)
                                {
                                    toState = new Success();
                                }
                                else
                                {
                                    toState = new Register_FingerPrint_Browser();
                                }
                            }
                            else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_SSO || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.NOPROMPT)
                            {
                                toState = new FingerPrint_Check_Password();
                            }
                            else
                            {
                                // Unlike the other token cases, a GUI mode not listed here ends in
                                // Failure rather than Init_Logon.
                                toState = new Failure();
                            }

                            break;
                        case MFAEnums.AllowedTokens.ANONYMOUS_ENROLLMENT:
                            // Anonymous enrollment ignores GUI mode and kiosk flag and always goes
                            // to the kiosk password check.
                            toState = new Kiosk_Check_Password();
                            break;
                        default:
                            // Any token value not listed above ends the flow in Failure.
                            toState = new Failure();
                            break;
                    }
                }

                return toState;
            }
            catch (Exception ex)
            {
                // The catch only rethrows, so any exception from the context lookups or the state
                // constructors above reaches the caller.
                throw ex;
            }
        }

        /// <summary>
        /// Called when [OTP request].
        /// </summary>
        /// <param name="o">The o.</param>
        /// <param name="args">The args.</param>
        public override void OnOTPRequest(object o, OTPRequestArgs args)
        {
            try
            {
                // Logged before base.OnOTPRequest, so the chosen method is recorded even if the
                // base handler throws.
                Logging.LogMsg(_stateName + ".OnOTPRequest: args.Method = " + args.Method.ToString(), Logging.LOGDEBUG, -1, -1, string.Empty, null, args.User.UserID);

                // The base handler runs before any event is fired or transition is requested; the
                // switch then picks the next state from args.Method.
                base.OnOTPRequest(o, args);

                // E-mail, phone, voice, OOBHELP and both push methods call OnOneTimePasswordEvent
                // before moving on; KBA, PIN, OATH and VIPCREDENTIAL fire no event and move
                // straight to their page.
                switch (args.Method)
                {
                    case RegistrationMethod.eMAIL_OTP:
                        // The event is fired for args.User, while the log line below takes its
                        // user ID from CurrentContext.CurrentUser.
                        OnOneTimePasswordEvent(args.User);
                        // Event 24010 records the chosen method; the text is read from appSettings
                        // by key, so a missing key logs a null message.
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgEmailMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_OTP());
                        break;
                    case RegistrationMethod.fONE_OTP:
                        OnOneTimePasswordEvent(args.User);
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgPhoneMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_OTP());
                        break;
                    case RegistrationMethod.VOICE:
                        OnOneTimePasswordEvent(args.User);
                        // The voice method logs the text stored under msgSmsMethod.
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgSmsMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_OTP());
                        break;
                    case RegistrationMethod.KBA:
                        // KBA fires no OTP event and moves to Browser_RegistrationMethod_KBA.
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgKbaMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_KBA());
                        break;
                    case RegistrationMethod.PIN:
                        // PIN likewise fires no event and has its own page.
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgPINMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_PIN());
                        break;
                    case RegistrationMethod.OOBHELP:
                        // OOBHELP fires the OTP event and reuses the same OTP page as e-mail and
                        // phone.
                        OnOneTimePasswordEvent(args.User);
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgHelpMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_OTP());
                        break;
                    case RegistrationMethod.OATH:
                        // OATH shares the OTP page but fires no event first.
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgOATHMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_OTP());
                        break;
                    case RegistrationMethod.PUSH_NOTIFICATION:
                        // Send the notification and go to the OTP authentication page
                        OnOneTimePasswordEvent(args.User);
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgPushNotificationMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_OTP());
                        break;
                    case RegistrationMethod.PUSH_NOTIFICATION_ACCEPTDENY:
                        // Send notification and go to Wait AcceptDeny page
                        OnOneTimePasswordEvent(args.User);
                        // This runs after OnOneTimePasswordEvent, so it stores
                        // SecondFactorRequestInfo as that call left it, keyed by the session's
                        // UniqueID; if the session has no UniqueID, ToString throws and the catch
                        // below logs and rethrows.
                        AcceptDenyRequestStatusManager.Instance.SetRequestId(HttpContext.Current.Session["UniqueID"].ToString(), CurrentContext.CurrentUser.SecondFactorRequestInfo);
                        // Uses the same msgPushNotificationMethod text as plain push; only the
                        // target page differs.
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgPushNotificationMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_AcceptDeny_LoginRequest());
                        break;
                    case RegistrationMethod.VIPCREDENTIAL:
                        // VIPCREDENTIAL fires no event and shares the OTP page.
                        Logging.LogExtendedMsg(24010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgVIPCredentialMethod"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Browser_RegistrationMethod_OTP());
                        break;

                    default:
                        // Any other method logs event 24020 with the msgPickMethodError text and
                        // sends the machine to Failure.
                        Logging.LogExtendedMsg(24020, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgPickMethodError"], Logging.LogProviderMFC, "MFC Extended Logging");
                        ((StateMachine)o).Next(new Failure());
                        break;
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Response.End() need this
            }
            catch (Exception ex)
            {
                // Event 24001 goes to the extended log with the state name, and the plain log gets
                // the same message at basic verbosity, before the exception is rethrown to the
                // caller.
                Logging.LogExtendedMsg(24001, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, this._stateName + " - Exception error: " + ex.Message, Logging.LogProviderMFC, "MFC Extended Logging");
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 24001, string.Empty, null, args.User.UserID);
                throw ex;
            }
        }
    }
}

/*
 * Chooses the next authentication state for the UBC-credential variant of the browser
 * second-factor check. Kiosk machines are routed in Initialize without looking for the credential,
 * and other machines defer to the base class's Initialize. OnResult lets the base class process
 * the outcome first, then calls Next on the StateMachine sender with the chosen state. It
 * separates success, a missing credential, a revoked credential and any other code. Each failure
 * path first tries the Java manual-load fallback and otherwise routes by GUIMode. A device-count
 * limit applies only when no credential was found.
 */
using MFA.Utilities;
using NorsaNo.Environment;
using NorsaNo.Foundation.Enumeration;
using System;

namespace MFA.WebControls.FoundationClasses
{
    [Serializable]
    public class Browser_SecondFactorZombieCookie_Check : Browser_SecondFactor_Check_Base
    {
        #region Declarations
        #endregion

        #region Constructors
        public Browser_SecondFactorZombieCookie_Check() : base(MFAEnums.UserState.MFC_Browser_Second_Factor_ZombieCookie_Check) 
        {
            // The UserState given to the base constructor and this name identify the state; the
            // name prefixes its log messages.
            _stateName = "Browser_SecondFactorZombieCookie_Check";            
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the next state rather than calling Next, unlike OnResult below.
        /// </summary>
        public override State Initialize()
        {
            try
            {
                // Public-mode machines skip the credential check. SequentialAuth goes to
                // ZombieCookie_Check_Password, the page modes go to method selection, NotSpecified
                // and Success end in Success, and the rest end in Failure.
                if (CurrentContext.Machine.IsKiosk)
                {
                    Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_ON_KIOSK_PERMODE, (int)Logging.LogVerbosity.Complex, CurrentContext.CurrentUser.UserID, _stateName + " - public mode, no need to check UBC credential");
                    if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser)
                    {                                               
                        return new Browser_RegistrationMethod_Selection();
                    } 
                    else
                    {
                        switch (ApplianceEnvironment.Workflow.GUIMode) 
                        {
                            case MFAEnums.GUIMode.SequentialAuth:                
                                return new ZombieCookie_Check_Password();                                                                    
                            case MFAEnums.GUIMode.MultiPage:
                            case MFAEnums.GUIMode.SingleDropDown:
                            case MFAEnums.GUIMode.SinglePage:                
                                return new Browser_RegistrationMethod_Selection();                                                            
                            case MFAEnums.GUIMode.FormAdapter:
                            case MFAEnums.GUIMode.ChangePassword_Success:
                            case MFAEnums.GUIMode.SingleSignOn:
                            case MFAEnums.GUIMode.EnrollmentError:
                                return new Failure();
                            case MFAEnums.GUIMode.NotSpecified:
                            case MFAEnums.GUIMode.Success:
                                return new Success();
                            default:
                                return new Failure();
                        }
                    }
                }
                else
                {
                    // Non-kiosk machines take whatever state the base class returns.
                    return base.Initialize();
                }
            }
            catch (Exception ex)
            {
                Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_ERROR, (int)Logging.LogVerbosity.Basic, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, (int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_ERROR, "", null, CurrentContext.CurrentUser.UserID);
                throw ex;
            }
        }

        /// <summary>
        /// The sender o must be the running StateMachine, because every branch casts it to one to
        /// call Next or read ValidPluginWithoutValidCert.
        /// </summary>
        public override void OnResult(object o, ResultArgs args)
        {
            // The base handler runs outside the try, so its exceptions are not logged by this
            // method and stop any routing.
            base.OnResult(o, args);
            try
            {
                switch (args.Result)
                {
                    case 1: //State Success                        
                        // The success message comes from the msgCertValidationSuccess app setting
                        // and is empty when that setting is absent.
                        Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_SUCCESS, (int)Logging.LogVerbosity.Complex, CurrentContext.CurrentUser.UserID, Tools.ReadAppSettings("msgCertValidationSuccess", ""));
                        if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser)
                        {
                            ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                        }
                        else
                        {
                            // SequentialAuth, MultiPage and ChangePassword_Success go to the
                            // password step. SingleDropDown, SinglePage, EnrollmentError,
                            // NotSpecified and Success go to Register_UBC_Browser, and FormAdapter
                            // and SingleSignOn go to method selection.
                            switch (ApplianceEnvironment.Workflow.GUIMode)
                            {
                                case MFAEnums.GUIMode.SequentialAuth:
                                case MFAEnums.GUIMode.MultiPage:
                                case MFAEnums.GUIMode.ChangePassword_Success:
                                    ((StateMachine)o).Next(new ZombieCookie_Check_Password());
                                    break;
                                case MFAEnums.GUIMode.SingleDropDown:
                                case MFAEnums.GUIMode.SinglePage:
                                    ((StateMachine)o).Next(new Register_UBC_Browser());
                                    break;
                                case MFAEnums.GUIMode.FormAdapter:
                                case MFAEnums.GUIMode.SingleSignOn:
                                    ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                                    break;                            
                                case MFAEnums.GUIMode.EnrollmentError:                                
                                case MFAEnums.GUIMode.NotSpecified:
                                case MFAEnums.GUIMode.Success:
                                    ((StateMachine)o).Next(new Register_UBC_Browser());
                                    break;
                                default:
                                    ((StateMachine)o).Next(new Failure());
                                    break;
                            }
                        }                      
                        break;
                    case 2: //State Fail - No UBC credential found                        
                        Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_FAIL_NO_COOKIE, (int)Logging.LogVerbosity.Complex, CurrentContext.CurrentUser.UserID, "UBC Credential not found ");
                        // The fallback to the Java manual-load check needs Cookie_to_Java as the
                        // allowed fallback, functional tokens other than ZombieCookie, a previous
                        // state other than the second-factor failure, and a false
                        // ValidPluginWithoutValidCert on the StateMachine. The same test guards
                        // the revoked and unrecognised cases below.
                        if (CurrentContext.Machine.UseJava && !CurrentContext.Machine.IsKiosk
                            && ApplianceEnvironment.Workflow.AllowFallBack == MFAEnums.AllowFallBack.Cookie_to_Java
                            && PreviousUserState != MFAEnums.UserState.MFC_Second_Factor_Fail
                            && CurrentContext.Machine.FunctionalTokens != MFAEnums.AllowedTokens.ZombieCookie
                            && !((StateMachine)o).ValidPluginWithoutValidCert)
                        {
                            ((StateMachine)o).Next(new Browser_SecondFactor_ManualLoad_Check());
                        }
                        else
                        {
                            // Every mode that can still continue tests HitMaxUBCCookieCount before
                            // anything else. Reaching the limit blocks with
                            // MSG_CERT_NOT_FOUND_BLOCKED_MAXDEVICE even when a permanent-browser
                            // request is pending.
                            switch (ApplianceEnvironment.Workflow.GUIMode)
                            {
                                case MFAEnums.GUIMode.SequentialAuth:
                                    if (HitMaxUBCCookieCount())
                                    {
                                        ((StateMachine)o).Next(new SecurityViolation_X509(_id, (int)MFAExt.MSG_STATUS.MSG_CERT_NOT_FOUND_BLOCKED_MAXDEVICE, ""));
                                    }
                                    else if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser)
                                    {
                                        ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                                    }
                                    else
                                    {
                                        ((StateMachine)o).Next(new ZombieCookie_Check_Password());
                                    }
                                    break;
                                // In these modes a missing credential always blocks with
                                // MSG_CERT_NOT_FOUND_BLOCKED, and the device count is not tested.
                                case MFAEnums.GUIMode.ChangePassword_Success:
                                case MFAEnums.GUIMode.EnrollmentError:
                                case MFAEnums.GUIMode.FormAdapter:
                                case MFAEnums.GUIMode.SingleSignOn:
                                    ((StateMachine)o).Next(new SecurityViolation_X509(_id, (int)MFAExt.MSG_STATUS.MSG_CERT_NOT_FOUND_BLOCKED, ""));
                                    break;
                                // The page modes ignore the permanent-browser request and go to
                                // method selection unless the device limit is reached.
                                case MFAEnums.GUIMode.MultiPage:
                                case MFAEnums.GUIMode.SingleDropDown:
                                case MFAEnums.GUIMode.SinglePage:
                                    if (HitMaxUBCCookieCount())
                                    {
                                        ((StateMachine)o).Next(new SecurityViolation_X509(_id, (int)MFAExt.MSG_STATUS.MSG_CERT_NOT_FOUND_BLOCKED_MAXDEVICE, ""));
                                    }
                                    else
                                    {
                                        ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                                    }
                                    break;
                                case MFAEnums.GUIMode.NotSpecified:
                                case MFAEnums.GUIMode.Success:
                                    if (HitMaxUBCCookieCount())
                                    {
                                        ((StateMachine)o).Next(new SecurityViolation_X509(_id, (int)MFAExt.MSG_STATUS.MSG_CERT_NOT_FOUND_BLOCKED_MAXDEVICE, ""));
                                    }
                                    else if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser)
                                    {
                                        ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                                    }
                                    else
                                    {
                                        ((StateMachine)o).Next(new Register_UBC_Browser());
                                    }
                                    break;
                                default:
                                    ((StateMachine)o).Next(new Failure());
                                    break;
                            }
                        }
                        break;
                    case 8: //State Fail - UBC credential revoked                        
                        // A revoked credential goes through the same fallback test as a missing
                        // one, but the routing below never applies the device-count limit.
                        Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_FAIL_TOKEN_REMOVED, (int)Logging.LogVerbosity.Complex, CurrentContext.CurrentUser.UserID, "UBC Credential revoked ");
                        if (CurrentContext.Machine.UseJava && !CurrentContext.Machine.IsKiosk
                            && ApplianceEnvironment.Workflow.AllowFallBack == MFAEnums.AllowFallBack.Cookie_to_Java
                            && PreviousUserState != MFAEnums.UserState.MFC_Second_Factor_Fail
                            && CurrentContext.Machine.FunctionalTokens != MFAEnums.AllowedTokens.ZombieCookie
                            && !((StateMachine)o).ValidPluginWithoutValidCert)
                        {
                            ((StateMachine)o).Next(new Browser_SecondFactor_ManualLoad_Check());
                        }
                        else
                        {
                            // The routing mirrors the missing-credential case without
                            // HitMaxUBCCookieCount. The blocking modes report
                            // MSG_CERT_REVOKED_BLOCKED instead of the not-found status.
                            switch (ApplianceEnvironment.Workflow.GUIMode)
                            {
                                case MFAEnums.GUIMode.SequentialAuth:
                                    if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser)
                                    {
                                        ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                                    }
                                    else
                                    {
                                        ((StateMachine)o).Next(new ZombieCookie_Check_Password());
                                    }
                                    break;
                                case MFAEnums.GUIMode.ChangePassword_Success:
                                case MFAEnums.GUIMode.EnrollmentError:
                                case MFAEnums.GUIMode.FormAdapter:
                                case MFAEnums.GUIMode.SingleSignOn:
                                    ((StateMachine)o).Next(new SecurityViolation_X509(_id, (int)MFAExt.MSG_STATUS.MSG_CERT_REVOKED_BLOCKED, ""));
                                    break;
                                case MFAEnums.GUIMode.MultiPage:
                                case MFAEnums.GUIMode.SingleDropDown:
                                case MFAEnums.GUIMode.SinglePage:
                                    ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                                    break;
                                case MFAEnums.GUIMode.NotSpecified:
                                case MFAEnums.GUIMode.Success:
                                    if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser)
                                    {
                                        ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                                    }
                                    else
                                    {
                                        ((StateMachine)o).Next(new Register_UBC_Browser());
                                    }
                                    break;
                                default:
                                    ((StateMachine)o).Next(new Failure());
                                    break;
                            }
                        }
                        break;
                    default:
                        // Unrecognised results still try the Java fallback first. Otherwise
                        // args.Result itself is passed to SecurityViolation_X509 as the message
                        // status, so a result of 5 yields a violation with status 5.
                        if (CurrentContext.Machine.UseJava && !CurrentContext.Machine.IsKiosk
                            && ApplianceEnvironment.Workflow.AllowFallBack == MFAEnums.AllowFallBack.Cookie_to_Java
                            && PreviousUserState != MFAEnums.UserState.MFC_Second_Factor_Fail
                            && CurrentContext.Machine.FunctionalTokens != MFAEnums.AllowedTokens.ZombieCookie
                            && !((StateMachine)o).ValidPluginWithoutValidCert)
                        {
                            ((StateMachine)o).Next(new Browser_SecondFactor_ManualLoad_Check());
                        }
                        else
                        {
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result, ""));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // ThreadAbortException is not filtered out here, so it is logged like any other
                // exception. The error entry carries an empty user ID, and the exception is
                // rethrown.
                Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_RESULT_ERROR, (int)Logging.LogVerbosity.Basic, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, (int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_ZOMBIE_COOKIE_CHECK_RESULT_ERROR, "", null, "");
                throw ex;
            }
        }
        #endregion
    }
}

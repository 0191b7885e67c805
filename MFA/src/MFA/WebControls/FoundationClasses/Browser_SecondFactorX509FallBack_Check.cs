/*
 * Handles the result the browser plugin reports after a certificate check, and moves the state
 * machine passed as o to its next state. When the plugin is installed, the verify status in
 * args.Result decides the route. A successful check routes by FinalState and GUI mode, and renews
 * the certificate when ApplianceEnvironment.Certificate.RenewCert is set. Trust, chain and
 * disabled failures go straight to SecurityViolation_X509. Expired, revoked, missing-certificate
 * and unknown results set checkFallBack and a code for a second stage. That stage either hands off
 * to a cookie or fingerprint fallback state, or ends in a violation or a retry through
 * Browser_SecondFactorActiveX_Yes_Cookie_Check. When the plugin is absent, the AllowFallBack
 * setting or the GUI mode picks the next state.
 */
using System;
using System.Web;
using MFA;
using MFA.Utilities;
using MFA.WebControls;
using MFA.WebControls.FoundationClasses;
using NorsaNo.Environment;

namespace MFA.WebControls.FoundationClasses
{
    [Serializable]
    public class Browser_SecondFactorX509FallBack_Check : Browser_SecondFactor_Check_Base
    {
        public Browser_SecondFactorX509FallBack_Check()
            : base(MFAEnums.UserState.Browser_SecondFactorX509FallBack_Check)
        {
            _stateName = "Browser_SecondFactorX509FallBack_Check";
        }
        public override void OnResult(object o, ResultArgs args)
        {
            try
            {
                Logging.LogMsg(this._stateName + ".Initialize: switch args.IskioInstalled = " + args.IsActiveXInstalled.ToString(), Logging.LOGDEBUG, -1, -1, "", null, CurrentContext.CurrentUser.UserID);
                Logging.LogExtendedMsg(23100, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, this._stateName + " - Is ActiveX/Java-plugin installed: " + args.IsActiveXInstalled.ToString(), Logging.LogProviderMFC);

                // base.OnResult runs before any of the routing below, for every result.
                base.OnResult(o, args);

                if (args.IsActiveXInstalled)
                {
                    int loguserstate = -1;
                    // loguserstate carries the code later passed to SecurityViolation_X509, or
                    // during fallback the code that decides eligibility. The value -1 means the
                    // switch set no code.
                    bool checkFallBack = false;

                    Logging.LogExtendedMsg(23110, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, this._stateName + " - Verify result: " + args.Result.ToString(), Logging.LogProviderMFC);

                    switch (args.Result)
                    {
                        case (int)MFAEnums.VerifyCertStatus.Success:
                            Logging.LogExtendedMsg(23120, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, Tools.ReadAppSettings("msgCertValidationSuccess", ""), Logging.LogProviderMFC);

                            // A SiteUserProvides final state overrides the GUI mode and sends the
                            // user to method selection, even after a successful check.
                            if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == global::NorsaNo.Foundation.Enumeration.ContextUserFinalState.SiteUserProvides)
                            {
                                ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                            }
                            else
                            {
                                switch (ApplianceEnvironment.Workflow.GUIMode)
                                {
                                    case MFAEnums.GUIMode.EnrollForm2:
                                    case MFAEnums.GUIMode.EnrollForm3:
                                    case MFAEnums.GUIMode.RegisterMobile:
                                    case MFAEnums.GUIMode.WebServices:
                                    case MFAEnums.GUIMode.Validate:
                                        // On the renewal path, HardKey and Seeder tokens both take
                                        // Register_X509_Browser_Request and any other token value
                                        // takes Register_X509_Browser_Start. Without RenewCert,
                                        // these modes end in Success.
                                        if (ApplianceEnvironment.Certificate.RenewCert)
                                        {
                                            Logging.LogExtendedMsg(23130, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, Tools.ReadAppSettings("msgCertValidationSuccess", "") + " - Need to renew certificate.", Logging.LogProviderMFC);

                                            if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.HardKey)
                                            {
                                                ((StateMachine)o).Next(new Register_X509_Browser_Request());
                                            }
                                            else if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.Seeder)//OTPmanager - Seeder
                                            {
                                                ((StateMachine)o).Next(new Register_X509_Browser_Request());
                                            }
                                            else
                                            {
                                                ((StateMachine)o).Next(new Register_X509_Browser_Start());
                                            }
                                        }
                                        else
                                        {
                                            ((StateMachine)o).Next(new Success());
                                        }
                                        break;
                                    // These modes still require the password after a valid
                                    // certificate.
                                    case MFAEnums.GUIMode.OTPManager_Provision:
                                    case MFAEnums.GUIMode.ManageKeysFiles:
                                    case MFAEnums.GUIMode.OTPManager_Reorder:
                                        ((StateMachine)o).Next(new X509_Check_Password());
                                        break;
                                    case MFAEnums.GUIMode.EnrollForm4:
                                    case MFAEnums.GUIMode.OTPManager_AsyncEmail:
                                        ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                                        break;
                                    // A successful check in any GUI mode not listed here ends in
                                    // Failure.
                                    default:
                                        ((StateMachine)o).Next(new Failure());
                                        break;
                                }
                            }
                            break;
                        // These four statuses leave routing to the fallback stage after the
                        // switch, each with its own code. UnknownError sets checkFallBack but no
                        // code.
                        case (int)MFAEnums.VerifyCertStatus.CertExpired:
                            loguserstate = 402;
                            checkFallBack = true;
                            break;
                        case (int)MFAEnums.VerifyCertStatus.CertRevoked:
                            loguserstate = 403;
                            checkFallBack = true;
                            break;
                        case (int)MFAEnums.VerifyCertStatus.CertRevokedTest:
                            loguserstate = 405;
                            checkFallBack = true;
                            break;
                        case (int)MFAEnums.VerifyCertStatus.NoCert:
                            loguserstate = 408;
                            checkFallBack = true;
                            break;
                        case (int)MFAEnums.VerifyCertStatus.UnknownError:
                            checkFallBack = true;
                            break;
                        // Trust, chain and disabled failures never fall back, whatever
                        // AllowFallBack is set to.
                        case (int)MFAEnums.VerifyCertStatus.CertTrustFailure:
                            loguserstate = 404;
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, loguserstate, ""));
                            break;
                        case (int)MFAEnums.VerifyCertStatus.CertChainNotVerified:
                            loguserstate = 406;
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, loguserstate, ""));
                            break;
                        case (int)MFAEnums.VerifyCertStatus.CertDisabled:
                            loguserstate = 407;
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, loguserstate, ""));
                            break;
                        // A failed revocation check is tolerated only when CRL checking is on and
                        // the mode is EnrollForm2, EnrollForm3 or OTPManager_Provision, and then
                        // goes to method selection. Otherwise it is a violation with code 411.
                        case (int)MFAEnums.VerifyCertStatus.CertRevokedCheckFailure:
                            if (ApplianceEnvironment.Certificate.CheckCRL
                                && (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm2
                                || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm3
                                || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.OTPManager_Provision))
                            {
                                ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                            }
                            else
                            {
                                loguserstate = 411;
                                ((StateMachine)o).Next(new SecurityViolation_X509(_id, loguserstate, ""));
                            }
                            break;
                        // Any status not listed above is passed through as the violation code
                        // itself.
                        default:
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result, ""));
                            break;
                    }

                    if (checkFallBack)
                    {
                        // UnknownError arrives here with -1, which becomes 302, and the user is
                        // flagged as holding an expired certificate.
                        if (loguserstate == -1)
                        {
                            loguserstate = 302;
                            CurrentContext.CurrentUser.HasExpiredCertificate = true;
                        }

                        // Fallback needs a code of 402, 408 or 302, a Java-capable non-kiosk
                        // machine, and one of the three cookie or fingerprint fallback modes.
                        // Revoked results (403, 405) never qualify. Example: CertExpired on a
                        // non-kiosk Java machine with SecondFactorCookie goes to
                        // Browser_SecondFactorCookie_Check, while the same result on a kiosk takes
                        // the else branch.
                        if ((loguserstate == 402 || loguserstate == 408 || loguserstate == 302)
                            && CurrentContext.Machine.UseJava && !CurrentContext.Machine.IsKiosk &&
                            (ApplianceEnvironment.Workflow.AllowFallBack == MFAEnums.AllowFallBack.SecondFactorCookie
                            || ApplianceEnvironment.Workflow.AllowFallBack == MFAEnums.AllowFallBack.SecondFactorZombieCookie
                            || ApplianceEnvironment.Workflow.AllowFallBack == MFAEnums.AllowFallBack.SecondFactorFingerPrint))
                        {
                            Logging.LogMsg("if OnResult.case" + MFAEnums.VerifyCertStatus.UnknownError.ToString() + " - result - " + args.Result.ToString()
                                             + " - usejava - " + ApplianceEnvironment.Workflow.AllowFallBack.ToString() + " - iskiosk - " + CurrentContext.Machine.IsKiosk.ToString(),
                                            Logging.LOGDEBUG, -1, -1, "", null,
                                            CurrentContext.CurrentUser.UserID);

                            ((StateMachine)o).ValidPluginWithoutValidCert = true;

                            // The condition above limits AllowFallBack to these three values, so
                            // exactly one case runs.
                            switch (ApplianceEnvironment.Workflow.AllowFallBack)
                            {
                                case MFAEnums.AllowFallBack.SecondFactorZombieCookie:
                                    ((StateMachine)o).Next(new Browser_SecondFactorZombieCookie_Check());
                                    break;
                                case MFAEnums.AllowFallBack.SecondFactorCookie:
                                    ((StateMachine)o).Next(new Browser_SecondFactorCookie_Check());
                                    break;
                                case MFAEnums.AllowFallBack.SecondFactorFingerPrint:
                                    ((StateMachine)o).Next(new Browser_SecondFactorFingerPrint_Check());
                                    break;
                            }
                        }
                        else
                        {
                            // These modes get no retry and end in a violation carrying the code
                            // set by the switch, or 302 for UnknownError.
                            if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm4
                                || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.OTPManager_AsyncEmail
                                || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.OTPManager_Reorder
                                || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.WebServices)
                            {
                                ((StateMachine)o).Next(new SecurityViolation_X509(_id, loguserstate, ""));
                            }
                            else
                            {
                                // Other modes retry through the cookie check until HitMaxCertCount
                                // reports the limit, and then end with code 409.
                                if (this.HitMaxCertCount())
                                {
                                    ((StateMachine)o).Next(new SecurityViolation_X509(_id, 409, ""));
                                }
                                else
                                {
                                    ((StateMachine)o).Next(new Browser_SecondFactorActiveX_Yes_Cookie_Check());
                                }
                            }
                        }
                    }
                }
                else
                {
                    // When the plugin is not installed, a Java-capable non-kiosk machine follows
                    // AllowFallBack. NoFallBack ends with code 201, and RequireManualFallBack or
                    // any value not listed goes to manual load.
                    if (CurrentContext.Machine.UseJava && !CurrentContext.Machine.IsKiosk)
                    {
                        // This clears ValidPluginWithoutValidCert on CurrentContext.Machine,
                        // whereas the installed branch sets it on the StateMachine.
                        CurrentContext.Machine.ValidPluginWithoutValidCert = false;

                        switch (ApplianceEnvironment.Workflow.AllowFallBack)
                        {
                            case MFAEnums.AllowFallBack.NoFallBack:
                                ((StateMachine)o).Next(new SecurityViolation_X509(_id, 201, ""));
                                break;
                            case MFAEnums.AllowFallBack.RequireManualFallBack:
                                ((StateMachine)o).Next(new Browser_SecondFactor_ManualLoad_Check());
                                break;
                            case MFAEnums.AllowFallBack.SecondFactorZombieCookie:
                                ((StateMachine)o).Next(new Browser_SecondFactorZombieCookie_Check());
                                break;
                            case MFAEnums.AllowFallBack.SecondFactorCookie:
                                ((StateMachine)o).Next(new Browser_SecondFactorCookie_Check());
                                break;
                            case MFAEnums.AllowFallBack.SecondFactorFingerPrint:
                                ((StateMachine)o).Next(new Browser_SecondFactorFingerPrint_Check());
                                break;
                            default:
                                ((StateMachine)o).Next(new Browser_SecondFactor_ManualLoad_Check());
                                break;
                        }
                    }
                    else
                    {
                        // On a kiosk or non-Java machine, a LogMsg result becomes a violation
                        // carrying the plugin's own message. The four listed modes end with code
                        // 402, and all other modes go back to installing the component.
                        if (args.Result == (int)MFAEnums.VerifyCertStatus.LogMsg)
                        {
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result, args.Message));
                        }
                        else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm4
                            || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.OTPManager_AsyncEmail
                            || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.OTPManager_Reorder
                            || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.WebServices)
                        {
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, 402, ""));
                        }
                        else
                        {
                            ((StateMachine)o).Next(new Install_ActiveX_Component());
                        }
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // Other exceptions are logged under id 23101 to both logs and rethrown. A
                // ThreadAbortException is swallowed without logging.
                Logging.LogExtendedMsg(23101, Logging.LOGERR, CurrentContext.CurrentUser.UserID, this._stateName + " - Exception error: " + e.Message, Logging.LogProviderMFC);
                Logging.LogMsg(e.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 23101, "", null, CurrentContext.CurrentUser.UserID);
                throw (e);
            }
        }
    }
}

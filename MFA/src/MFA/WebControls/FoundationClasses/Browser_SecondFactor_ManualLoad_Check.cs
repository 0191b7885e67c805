/*
 * Defines a workflow state that reacts to the browser-side certificate verification result
 * delivered through OnResult. When the ActiveX or Java plug-in reports itself installed, the
 * result code chooses between moving on after a successful check, a soft failure that may drop
 * back to the cookie check, and a hard security violation. OnCertificateFailure and
 * OnCertificateViolation carry those two failure paths and turn the -1 placeholder code into a
 * concrete error. When the plug-in is missing, the configured fallback setting rewrites the
 * machine's kiosk, fallback and token fields and sends it to the matching cookie or fingerprint
 * check. Every transition is requested on the StateMachine passed as sender.
 */
namespace MFA.WebControls.FoundationClasses
{
    using System;
    using System.Web;
    using System.Web.Security;
    using MFA.Utilities;
    using global::NorsaNo.Environment;
    using global::NorsaNo.Foundation.Enumeration;
    using global::NorsaNo.OTP.PushNotification;
    using global::NorsaNo.TwoFactor;

    [Serializable]
    public class Browser_SecondFactor_ManualLoad_Check : Browser_SecondFactor_Check_Base
    {
        /// <summary>
        /// Initializes a new instance of the Browser_SecondFactor_ManualLoad_Check class.
        /// </summary>
        public Browser_SecondFactor_ManualLoad_Check()
            : base(MFAEnums.UserState.BROWSER_SECONDFACTOR_MANUALLOAD_CHECK)
        {
            _stateName = "Browser_SecondFactor_ManualLoad_Check";
        }

        /// <summary>
        /// x509 certificate was verified.
        /// </summary>
        /// <param name="o">
        /// The o.
        /// </param>
        /// <param name="args">
        /// The args.
        /// </param>
        public override void OnResult(object o, ResultArgs args)
        {
            try
            {
                // The base class handles the result first; the routing below runs only if that
                // call returns without throwing.
                base.OnResult(o, args);

                Logging.LogExtendedMsg(23400, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, _stateName + " - Is ActiveX/Java-plugin installed: " + args.IsActiveXInstalled, Logging.LogProviderMFC, "MFC Extended Logging");

                // True means args.Result holds a verification code; false means the check never
                // ran and the AllowFallBack setting decides the next state.
                if (args.IsActiveXInstalled)
                {
                    // When the ActiveX/Java-plugin is installed, the authentication is either succeeded, or failed
                    int errCode = -1;
                    // errCode starts at -1, a placeholder that CERTIFICATE_APPROACHING_LOCKED_OPEN
                    // and LDAPAUTH_FAIL pass on unchanged so the helper methods choose the code.
                    Logging.LogExtendedMsg(23410, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, _stateName + " - Verify result: " + args.Result, Logging.LogProviderMFC, "MFC Extended Logging");

                    switch (args.Result)
                    {
                        case CertVerifyConstants.OKAY:
                            Logging.LogExtendedMsg(23420, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, Tools.ReadAppSettings("msgCertValidationSuccess", ""), Logging.LogProviderMFC, "MFC Extended Logging");
                            // A user whose FinalState is WLE_WEB_DASBOARD goes to the registration
                            // method choice whatever the GUI mode.
                            if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.WLE_WEB_DASBOARD)
                            {
                                ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                            }
                            else
                            {
                                // In these modes a valid certificate is enough: RenewCert sends
                                // the user to re-register, otherwise to Success. NOPROMPT, NON and
                                // CERTIFICATE_STRONGONLY still need the X509 password check,
                                // CERTIFICATE_COOKIE and CERTIFICATE_SSO go to the method choice,
                                // and any other mode ends in Failure.
                                if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLMENT || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE
                                    || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLONLY || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.ENTERPRISE_WAAD
                                    || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PASSTHRU)
                                {
                                    if (ApplianceEnvironment.Certificate.RenewCert)
                                    {
                                        Logging.LogExtendedMsg(23130, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, Tools.ReadAppSettings("msgCertValidationSuccess", "") + " - Need to renew certificate.", Logging.LogProviderMFC, "MFC Extended Logging");
                                        // Renewal uses Register_X509_Browser_Request for
                                        // X509_X509REQUEST_BROWSER and X509_Q_BROWSER tokens and
                                        // Register_X509_Browser_Start for any other token.
                                        if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_X509REQUEST_BROWSER || CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.X509_Q_BROWSER)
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
                                }
                                else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.NOPROMPT || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.NON
                                    || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_STRONGONLY)
                                {
                                    ((StateMachine)o).Next(new X509_Check_Password());
                                }
                                else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_COOKIE || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_SSO)
                                {
                                    ((StateMachine)o).Next(new Browser_RegistrationMethod_Selection());
                                }
                                else
                                {
                                    ((StateMachine)o).Next(new Failure());
                                }
                            }
                            break;
                        // These five results go through OnCertificateFailure, which may still
                        // allow the cookie fallback; EXPIRED, CERTIFICATE_RETIRED and
                        // LDAPAUTH_FAIL below go through OnCertificateViolation and always end in
                        // a violation.
                        case CertVerifyConstants.INVALID_BROWSER_X509:
                            errCode = (int)Errors.UV_ERR_INVALID_USERNAME_PASSWORD_X509;
                            OnCertificateFailure(o, errCode);
                            break;
                        case CertVerifyConstants.NONE:
                            errCode = (int)Errors.UV_ERR_INVALID_CERT;
                            OnCertificateFailure(o, errCode);
                            break;
                        case CertVerifyConstants.JAVAAPPLET_NOTINSTALLED:
                            errCode = (int)Errors.UV_ERR_JAVA_NOT_SUPPORTED;
                            OnCertificateFailure(o, errCode);
                            break;
                        case CertVerifyConstants.CERTIFICATE_ISSUED:
                            errCode = (int)Errors.UV_ERR_ISSUED_CERT;
                            OnCertificateFailure(o, errCode);
                            break;
                        // No code is set here, so OnCertificateFailure replaces -1 with
                        // UV_ERR_INVALID_USER and also sets HasExpiredCertificate on the user.
                        case CertVerifyConstants.CERTIFICATE_APPROACHING_LOCKED_OPEN:
                            OnCertificateFailure(o, errCode);
                            break;
                        case CertVerifyConstants.EXPIRED:
                            errCode = (int)Errors.UV_ERR_EXPIRED_CERT;
                            OnCertificateViolation(o, errCode);
                            break;
                        case CertVerifyConstants.CERTIFICATE_RETIRED:
                            errCode = (int)Errors.UV_ERR_RETIRED_CERT;
                            OnCertificateViolation(o, errCode);
                            break;
                        case CertVerifyConstants.LDAPAUTH_FAIL:
                            // Passes -1, which OnCertificateViolation turns into
                            // UV_ERR_INVALID_USER_X509.
                            OnCertificateViolation(o, errCode);
                            break;
                        // Any other result value is passed unchanged as the violation's error
                        // code.
                        default:
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result, string.Empty));
                            break;
                    }
                }
                else
                {
                    // java applet or ActiveX/Java-plugin is not installed
                    switch (ApplianceEnvironment.Workflow.AllowFallBack)
                    {
                        // Non-authenticated enrollment marks the machine as a kiosk and a fallback
                        // and switches it to session-cookie tokens before the cookie check. If
                        // AllowFallBack holds none of the four listed values, no transition is
                        // requested and the machine stays in this state.
                        case MFAEnums.AllowFallBack.ALLOW_NON_AUTHENTICATED_ENROLLMENT:
                            // IsKiosk matters later: in Browser_RegistrationMethod_Selection a
                            // COOKIE_BROWSER kiosk in CERTIFICATE, CERTIFICATE_ENROLLMENT or
                            // CERTIFICATE_COOKIE mode goes to Success instead of
                            // Register_Cookie_Browser.
                            CurrentContext.Machine.IsKiosk = true;
                            CurrentContext.Machine.IsFallBack = true;
                            CurrentContext.Machine.FunctionalTokens = MFAEnums.AllowedTokens.COOKIE_BROWSER;
                            // The cookie name is "NorsaNoLogin" plus the application path without
                            // its leading slash; for example "/mfa" gives "NorsaNoLoginmfa". An
                            // application at the site root gives a bare "NorsaNoLogin".
                            HttpContext.Current.Response.Cookies["NorsaNoLogin" + HttpContext.Current.Request.ApplicationPath.Substring(1)].Value = "PUBLIC";
                            // Indexing Response.Cookies by the same name returns the cookie
                            // created on the line above; its Secure flag follows the
                            // forms-authentication requireSSL setting, so with that setting on the
                            // cookie is sent only over HTTPS.
                            HttpContext.Current.Response.Cookies["NorsaNoLogin" + HttpContext.Current.Request.ApplicationPath.Substring(1)].Secure = FormsAuthentication.RequireSSL;
                            ((StateMachine)o).Next(new Browser_SecondFactorActiveX_Yes_Cookie_Check());
                            break;
                        case MFAEnums.AllowFallBack.ALLOW_PERSISTENT_COOKIE:
                            // Persistent-cookie fallback leaves IsKiosk as it was and switches to
                            // ZOMBIECOOKIE_BROWSER tokens.
                            CurrentContext.Machine.IsFallBack = true;
                            CurrentContext.Machine.FunctionalTokens = MFAEnums.AllowedTokens.ZOMBIECOOKIE_BROWSER;
                            ((StateMachine)o).Next(new Browser_SecondFactorZombieCookie_Check());
                            break;
                        case MFAEnums.AllowFallBack.ALLOW_SESSIONTOKEN_COOKIE:
                            // Session-token fallback also uses COOKIE_BROWSER tokens, but it sets
                            // no cookie here and goes to Browser_SecondFactorCookie_Check rather
                            // than the ActiveX/cookie check.
                            CurrentContext.Machine.IsFallBack = true;
                            CurrentContext.Machine.FunctionalTokens = MFAEnums.AllowedTokens.COOKIE_BROWSER;
                            ((StateMachine)o).Next(new Browser_SecondFactorCookie_Check());
                            break;
                        case MFAEnums.AllowFallBack.ALLOW_FINGERPRINT_ENROLLMENT:
                            // Fingerprint fallback switches to FINGERPRINT_BROWSER tokens and
                            // leaves IsKiosk unchanged.
                            CurrentContext.Machine.IsFallBack = true;
                            CurrentContext.Machine.FunctionalTokens = MFAEnums.AllowedTokens.FINGERPRINT_BROWSER;
                            ((StateMachine)o).Next(new Browser_SecondFactorFingerPrint_Check());
                            break;
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Response.End() need this
            }
            catch (Exception ex)
            {
                // Event 23401 goes to the extended log and 23201 to the plain log, both tagged
                // with the current user, before rethrowing.
                Logging.LogExtendedMsg(23401, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, this._stateName + " - Exception error: " + ex.Message, Logging.LogProviderMFC, "MFC Extended Logging");
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 23201, string.Empty, null, CurrentContext.CurrentUser.UserID);
                throw ex;
            }
        }

        /// <summary>
        /// Handles a failed certificate check that may still fall back to the cookie check.
        /// </summary>
        /// <param name="o">The o.</param>
        /// <param name="errCode">The error code.</param>
        private void OnCertificateFailure(object o, int errCode)
        {
            // -1 arrives here only from CERTIFICATE_APPROACHING_LOCKED_OPEN; it becomes
            // UV_ERR_INVALID_USER, and the user is flagged with HasExpiredCertificate.
            if (errCode == -1)
            {
                errCode = (int)Errors.UV_ERR_INVALID_USER;
                CurrentContext.CurrentUser.HasExpiredCertificate = true;
            }

            // These four modes allow no fallback, so the failure becomes a violation with the
            // given code; for example, a NONE result arrives as UV_ERR_INVALID_CERT and is used as
            // is.
            if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_COOKIE || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_SSO
                || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_STRONGONLY || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.ENTERPRISE_WAAD)
            {
                ((StateMachine)o).Next(new SecurityViolation_X509(_id, errCode, string.Empty));
            }
            else
            {
                // Other modes try the ActiveX/cookie check unless HitMaxCertCount returns true, in
                // which case the given code is replaced by UV_ERR_EXCESS_INVALID_CERT.
                if (HitMaxCertCount())
                {
                    ((StateMachine)o).Next(new SecurityViolation_X509(_id, (int)Errors.UV_ERR_EXCESS_INVALID_CERT, string.Empty));
                }
                else
                {
                    ((StateMachine)o).Next(new Browser_SecondFactorActiveX_Yes_Cookie_Check());
                }
            }
        }

        /// <summary>
        /// Handles a failed certificate check that always ends in a security violation.
        /// </summary>
        /// <param name="o">The o.</param>
        /// <param name="errCode">The error code.</param>
        private void OnCertificateViolation(object o, int errCode)
        {
            // Only LDAPAUTH_FAIL arrives with -1; EXPIRED and CERTIFICATE_RETIRED bring their own
            // codes.
            if (errCode == -1)
            {
                errCode = (int)Errors.UV_ERR_INVALID_USER_X509;
            }

            ((StateMachine)o).Next(new SecurityViolation_X509(_id, errCode, string.Empty));
        }
    }
}

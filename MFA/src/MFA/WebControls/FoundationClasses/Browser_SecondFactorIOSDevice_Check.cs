/*
 * Defines a workflow state that, on entry, routes the user by whether the iOS device ID saved in
 * the session is among the user's registered iOS devices. A known device leads to Success, to
 * Browser_RegistrationMethod_Selection or to X509_Check_Password, depending on the workflow GUI
 * mode. An unknown or missing ID ends in an X509 security violation in the stricter modes and
 * otherwise falls back to the ActiveX/cookie check.
 */
namespace MFA.WebControls.FoundationClasses
{
    using System;
    using System.Web;
    using MFA.Utilities;
    using global::NorsaNo.Environment;

    [Serializable]
    public class Browser_SecondFactorIOSDevice_Check : State
    {
        /// <summary>
        /// Initializes a new instance of the Browser_SecondFactorIOSDevice_Check class.
        /// </summary>
        public Browser_SecondFactorIOSDevice_Check()
            : base(MFAEnums.UserState.BROWSER_SECONDFACTOR_IOSDEVICE_CHECK)
        {
            _stateName = "Browser_SecondFactorIOSDevice_Check";
        }

        /// <summary>
        /// Initializes the specified browser.
        /// </summary>
        /// <returns>
        /// To another State.
        /// </returns>
        public override State Initialize()
        {
            try
            {
                Logging.LogMsg(_stateName + ".Initialize: switch CurrentContext.Machine.FunctionalTokens = " + CurrentContext.Machine.FunctionalTokens.ToString(), Logging.LOGDEBUG, (int)Logging.LogVerbosity.Complex, -1, string.Empty, null, string.Empty);

                // The session value is tested for null first, so ToString is not called on null;
                // the lookup value is the ID with "|" appended, so a session ID of "abc" is
                // searched for as "abc|".
                State toState = null;

                // Test whether an iOS device id was saved previously in the session
                if (HttpContext.Current.Session["iOSDeviceID"] != null && CurrentContext.CurrentUser.iOSDevices.Contains(HttpContext.Current.Session["iOSDeviceID"].ToString() + "|"))
                {
                    Logging.LogExtendedMsg(23700, Logging.LOGDEBUG, CurrentContext.CurrentUser.UserID, "iOS device ID is found: " + HttpContext.Current.Session["iOSDeviceID"].ToString(), Logging.LogProviderMFC, "MFC Extended Logging");

                    // iOS device was registered before
                    if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLMENT
                        || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE
                        || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_ENROLLONLY
                        || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.ENTERPRISE_WAAD
                        || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.PASSTHRU)
                    {
                        // In enrollment, certificate, enrollment-only, ENTERPRISE_WAAD and
                        // PASSTHRU modes a registered device is enough to finish.
                        toState = new Success();
                    }
                    else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_COOKIE || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_SSO)
                    {
                        // Cookie and SSO certificate modes move on to the registration method
                        // choice, whose constructor writes its own log entry.
                        toState = new Browser_RegistrationMethod_Selection();
                    }
                    else
                    {
                        // Any other mode still requires the X509 password check.
                        toState = new X509_Check_Password();
                    }
                }
                else
                {
                    Logging.LogExtendedMsg(23710, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "iOS device ID is not found", Logging.LogProviderMFC, "MFC Extended Logging");
                    // Without a registered device, these four modes end in a violation with
                    // UV_ERR_INVALID_USERNAME_PASSWORD_X509; every other mode tries the cookie
                    // check instead.
                    if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_COOKIE || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_SSO
                        || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.CERTIFICATE_STRONGONLY || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.ENTERPRISE_WAAD)
                    {
                        toState = new SecurityViolation_X509(_id, (int)Errors.UV_ERR_INVALID_USERNAME_PASSWORD_X509, string.Empty);
                    }
                    else
                    {
                        toState = new Browser_SecondFactorActiveX_Yes_Cookie_Check();
                    }
                }

                return toState;
            }
            catch (Exception ex)
            {
                // Exception logging uses event 23701 in the extended log and 23101 in the plain
                // log before rethrowing.
                Logging.LogExtendedMsg(23701, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, this._stateName + " - Exception error: " + ex.Message, Logging.LogProviderMFC, "MFC Extended Logging");
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 23101, string.Empty, null, string.Empty);
                throw ex;
            }
        }
    }
}

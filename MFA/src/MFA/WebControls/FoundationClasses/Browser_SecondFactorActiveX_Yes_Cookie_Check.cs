/*
 * Chooses the next state after the plugin check when a mobile cookie may already prove the device.
 * Initialize logs whether the cookie exists and whether it decrypts. It then applies the same
 * ticket test as the no-cookie variant: the user is listed in UserData, the ticket was issued
 * after MobileResetDate, it is unexpired and the product is MFA_Plus_Mobile. A valid cookie ends
 * in Success for the enroll-form and RegisterMobile modes, or in X509_Check_Password with kiosk
 * mode cleared. Without a valid cookie, the GUI mode chooses among certificate registration,
 * Standard_Check_Password and Browser_RegistrationMethod_Selection, and the machine's kiosk flag
 * is read or cleared along the way.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Linq;
using MFA;
using MFA.Utilities;
using MFA.WebControls;
using MFA.WebControls.FoundationClasses;
using NorsaNo.Environment;

namespace MFA.WebControls.FoundationClasses
{
    [Serializable]
    public class Browser_SecondFactorActiveX_Yes_Cookie_Check : State
    {
        public Browser_SecondFactorActiveX_Yes_Cookie_Check()
            : base(MFAEnums.UserState.Browser_SecondFactorActiveX_Yes_Cookie_Check)
        {
            _stateName = "Browser_SecondFactorActiveX_Yes_Cookie_Check";
        }

        public override State Initialize()
        {
            try
            {
                Logging.LogMsg(this._stateName + ".Initialize: Tools.MobileCookieName() = " + Tools.MobileCookieName(), Logging.LOGDEBUG, -1, -1, "", null, CurrentContext.CurrentUser.UserID);

                State newstate;
                HttpCookie cookie = HttpContext.Current.Request.Cookies[Tools.MobileCookieName()];

                // Only the presence of the cookie is logged here. Its decrypted user data and
                // issue date are logged below, and only when decryption succeeds.
                Logging.LogExtendedMsg(23500, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, this._stateName + " - The cookie '" + Tools.MobileCookieName() + "' exists: " + ((cookie == null) ? "No" : "Yes"), Logging.LogProviderMFC);

                if (cookie != null)
                {
                    FormsAuthenticationTicket ticket = null;

                    try
                    {
                        // A decryption failure is logged under its own id and leaves ticket null.
                        // That sends the flow to the invalid-cookie branch below instead of out of
                        // Initialize.
                        ticket = FormsAuthentication.Decrypt(cookie.Value);
                    }
                    catch (Exception ex)
                    {
                        Logging.LogExtendedMsg(23501, Logging.LOGERR, CurrentContext.CurrentUser.UserID, "Cannot decrypt cookie value: " + ex.Message, Logging.LogProviderMFC);
                    }

                    if (ticket != null)
                        Logging.LogExtendedMsg(23510, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, string.Format("The cookie '{0}' value can be decrypted - UserData:{1}, Token issue date:{2}", Tools.MobileCookieName(), ticket.UserData, ticket.IssueDate.ToString()), Logging.LogProviderMFC);

                    // Example: a ticket for this user, unexpired, issued one day after
                    // MobileResetDate, on MFA_Plus_Mobile, is accepted. The same ticket on any
                    // other product type is rejected and handled like a bad cookie.
                    if (ticket != null
                        && ticket.UserData.ToLower().Split(',').Contains(CurrentContext.CurrentUser.UserID.ToLower())
                        && ticket.IssueDate > CurrentContext.CurrentUser.MobileResetDate && !ticket.Expired
                        && ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.MFA_Plus_Mobile)
                    {
                        // RegisterMobile is accepted here as well as the three enroll forms, so a
                        // valid cookie completes mobile registration directly with Success.
                        if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm2
                            || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm3
                            || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm4
                            || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.RegisterMobile)
                        {
                            newstate = new Success();
                        }
                        else
                        {
                            // Kiosk mode is switched off before the password check, so later
                            // states that read IsKiosk treat this machine as non-kiosk.
                            CurrentContext.Machine.IsKiosk = false;
                            newstate = new X509_Check_Password();
                        }
                    }
                    else
                    {
                        // For an invalid or stale cookie, Validate and RegisterMobile go to
                        // certificate registration. HardKey tokens take the request path and any
                        // other token setting takes the start path.
                        if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Validate || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.RegisterMobile)
                        {
                            if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.HardKey)
                            {
                                newstate = new Register_X509_Browser_Request();
                            }
                            else
                            {
                                newstate = new Register_X509_Browser_Start();
                            }
                            CurrentContext.Machine.IsKiosk = false;
                        }
                        else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.ManageKeysFiles)
                        {
                            // ManageKeysFiles skips registration and asks for the standard
                            // password, and every other mode goes to method selection.
                            newstate = new Standard_Check_Password();
                        }
                        else
                        {
                            newstate = new Browser_RegistrationMethod_Selection();
                        }
                    }
                }
                else
                {
                    // With no cookie at all, the mode split matches the invalid-cookie branch,
                    // except that the product type and the kiosk flag are checked first.
                    if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Validate || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.RegisterMobile)
                    {
                        // The plain MFA product always starts registration through
                        // Register_X509_Browser_Start, whatever the token type.
                        if (ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.MFA)
                        {
                            newstate = new Register_X509_Browser_Start();
                            CurrentContext.Machine.IsKiosk = false;
                        }
                        else
                        {
                            // For other products, a machine already flagged as kiosk goes straight
                            // to Success and keeps its flag. Only non-kiosk machines reach
                            // registration.
                            if (CurrentContext.Machine.IsKiosk)
                            {
                                newstate = new Success();
                            }
                            else
                            {
                                if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.HardKey)
                                {
                                    newstate = new Register_X509_Browser_Request();
                                }
                                else
                                {
                                    newstate = new Register_X509_Browser_Start();
                                }
                                CurrentContext.Machine.IsKiosk = false;
                            }
                        }
                    }
                    else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.ManageKeysFiles)
                    {
                        newstate = new Standard_Check_Password();
                    }
                    else
                    {
                        newstate = new Browser_RegistrationMethod_Selection();
                    }
                }
                return newstate;
            }
            catch (Exception ex)
            {
                // The error is logged under id 23511 to both logs and then rethrown.
                Logging.LogExtendedMsg(23511, Logging.LOGERR, CurrentContext.CurrentUser.UserID, this._stateName + " - Exception error: " + ex.Message, Logging.LogProviderMFC);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 23511, "", null, CurrentContext.CurrentUser.UserID);
                throw (ex);
            }
        }
    }
}

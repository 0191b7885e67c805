/*
 * Picks the next login state when a mobile cookie may let the user skip installing the plugin.
 * Initialize reads the cookie named by Tools.MobileCookieName and decrypts it as a
 * forms-authentication ticket. The ticket is accepted only if its user list holds the current
 * user, it was issued after the user's MobileResetDate, it has not expired and the product type is
 * MFA_Plus_Mobile. An accepted cookie leads to Success in the EnrollForm2–4 modes and to
 * Cookie_Check_Password in any other mode. A missing or rejected cookie leads to
 * Install_ActiveX_Component.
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
    public class Browser_SecondFactorActiveX_No_Cookie_Check : State
    {
        /// <summary>
        /// The base constructor ties this state to its UserState value, and _stateName is the label
        /// that starts each of its log lines.
        /// </summary>
        public Browser_SecondFactorActiveX_No_Cookie_Check()
            : base(MFAEnums.UserState.Browser_SecondFactorActiveX_No_Cookie_Check)
        {
            _stateName = "Browser_SecondFactorActiveX_No_Cookie_Check";
        }
        public override State Initialize()
        {
            try
            {
                Logging.LogMsg(this._stateName + ".Initialize: Tools.MobileCookieName() = " + Tools.MobileCookieName(), Logging.LOGDEBUG, -1, -1, "", null, CurrentContext.CurrentUser.UserID);

                State newstate;
                HttpCookie cookie = HttpContext.Current.Request.Cookies[Tools.MobileCookieName()];

                cookie = HttpContext.Current.Request.Cookies[Tools.MobileCookieName()];
                if (cookie != null)
                {
                    FormsAuthenticationTicket ticket = null;

                    try
                    {
                        // If the value cannot be decrypted, the exception is swallowed and ticket
                        // stays null, so the flow goes to Install_ActiveX_Component instead of
                        // failing Initialize.
                        ticket = FormsAuthentication.Decrypt(cookie.Value);
                    }
                    catch { }

                    // UserData is compared without regard to case as a comma-separated list, so
                    // "Alice,bob" matches user "BOB" but not "bo". A ticket issued at or before
                    // MobileResetDate is refused, so a reset makes every earlier cookie useless.
                    if (ticket != null
                        && ticket.UserData.ToLower().Split(',').Contains(CurrentContext.CurrentUser.UserID.ToLower())
                        && ticket.IssueDate > CurrentContext.CurrentUser.MobileResetDate && !ticket.Expired
                        && ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.MFA_Plus_Mobile)
                    {
                        if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm2
                            || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm3
                            || ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.EnrollForm4)
                        {
                            newstate = new Success();
                        }
                        else
                        {
                            newstate = new Cookie_Check_Password();
                        }
                    }
                    else
                    {
                        newstate = new Install_ActiveX_Component();
                    }
                }
                else
                {
                    newstate = new Install_ActiveX_Component();
                }
                return newstate;
            }
            catch (Exception ex)
            {
                // The error is logged under id 22512 both to the extended provider and to the
                // general log, and then rethrown to the caller.
                Logging.LogExtendedMsg(22512, Logging.LOGERR, CurrentContext.CurrentUser.UserID, ex.Message, Logging.LogProviderMFC);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 22512, "", null, CurrentContext.CurrentUser.UserID);
                throw (ex);
            }
        }
    }
}

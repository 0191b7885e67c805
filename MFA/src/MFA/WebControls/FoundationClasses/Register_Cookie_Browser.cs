/*
 * Stores or refreshes an encrypted forms-authentication ticket in the browser's mobile cookie as a
 * persistent token, then moves to Success. Initialize first decides whether anything needs doing.
 * It then computes an expiry from either the days left before password expiration or a fixed
 * window of hours, and either merges the current user ID into an existing ticket or creates a new
 * cookie. The user's mobile count is raised only when no persistent token existed before.
 */
using System;
using System.Linq;
using System.Web;
using MFA.Utilities;
using System.Web.Security;

namespace MFA.WebControls.FoundationClasses
{
    /// <summary>
    /// Registers a cookie browser used as a persistent authentication cookie
    /// </summary>
    [Serializable]
    public class Register_Cookie_Browser : State
    {
        public Register_Cookie_Browser()
            : base(MFAEnums.UserState.Register_Cookie_Browser)
        {
            _stateName = "Register_Cookie_Browser";
        }

        public override State Initialize()
        {
            try
            {
                // A user who already holds an unexpired persistent token keeps it when RenewCert
                // is off; in every other case the cookie is written again.
                if (CurrentContext.CurrentUser.HasPersistentToken == true)
                {
                    if (global::NorsaNo.Environment.ApplianceEnvironment.Certificate.RenewCert == false &&
                        CurrentContext.CurrentUser.PersistentTokenExpired == false)
                        // if renew is toggled off, jump out.
                        return new Success();
                }

                DateTime now = DateTime.Now;

                // Expiration is extremely tentative: the cookie checks refuse the token after
                // it, but it can be deleted by the user, Fiddler, stolen and used until then
                DateTime expireDate = now;

                // Suppose MatchCertLengthToPasswordExpiration is on and the password has 30 days
                // left: the expiry becomes now plus 30 days. If the setting is off, or 0 or fewer
                // days are left, isSet stays false and the expiry falls back to
                // CookieTokenWindowHours, for example now plus 24 hours when that setting is 24.
                bool isSet = false;
                if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.MatchCertLengthToPasswordExpiration )
                {
                    int days = CurrentContext.CurrentUser.DaysUntilPasswordExpiration();
                    if (days > 0)
                    {
                        expireDate = now + TimeSpan.FromDays(days);
                        isSet = true;
                    }
                }
                if (!isSet)
                    expireDate = now + TimeSpan.FromHours(global::NorsaNo.Environment.ApplianceEnvironment.Workflow.CookieTokenWindowHours);

                // The cookie is looked up by the name from Tools.MobileCookieName, and the same
                // name is used for any new cookie created below.
                HttpCookie cookieToken = HttpContext.Current.Request.Cookies[Tools.MobileCookieName()];
                string issuer = MFC.NorsaNo.License.CompanyClass.GetResource("CompanyName");
                if (cookieToken != null)
                {
                    Logging.LogMsg(_stateName + ".initalize: token!=null ", Logging.LOGDEBUG, -1, -1, "", null, CurrentContext.CurrentUser.UserID);
                    FormsAuthenticationTicket ticket = null;

                    // A value that cannot be decrypted is logged rather than thrown, leaving
                    // ticket null, so a fresh single-user ticket and cookie replace it.
                    try
                    {
                        ticket = FormsAuthentication.Decrypt(cookieToken.Value);
                    }
                    catch (Exception ex)
                    {
                        Logging.LogMsg(_stateName + ".initalize: catch exception: " + ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 26011, "", null, CurrentContext.CurrentUser.UserID);
                        Logging.LogExtendedMsg(26011, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Exception: " + ex.Message); 
                    }
                    if (ticket != null)
                    {
                        // The existing ticket data is kept and this user ID is appended after a
                        // comma unless the token already holds it, so one browser cookie can list
                        // several users. For example, "alice" becomes "alice,bob".
                        ticket = new FormsAuthenticationTicket(1, issuer, now.AddMinutes(-10), expireDate, true, ticket.UserData.ToLower().Split(',').Contains(CurrentContext.CurrentUser.UserID.ToLower()) ? ticket.UserData : ticket.UserData + "," + CurrentContext.CurrentUser.UserID);
                    }
                    else
                    {
                        ticket = new FormsAuthenticationTicket(1, issuer, now.AddMinutes(-10), expireDate, true, CurrentContext.CurrentUser.UserID);
                        cookieToken = new HttpCookie(Tools.MobileCookieName());
                    }

                    // An existing cookie, whether kept or replaced after a failed decrypt, goes
                    // through Tools.SetCookie, while a request with no cookie at all uses
                    // Tools.AddCookie; either way the cookie gets the same expiry as the ticket.
                    Tools.SetCookie(cookieToken, expireDate, FormsAuthentication.Encrypt(ticket));
                    Logging.LogExtendedMsg(26010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "upudate the existing token cookie"); 

                }
                else
                {
                    Logging.LogMsg(_stateName + ".initalize: token!=null else ", Logging.LOGDEBUG, -1, -1, "", null, "");
                    // Every ticket built here is version 1 and persistent, carries an issue time
                    // ten minutes before now, and expires at expireDate.
                    FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(1, issuer, now.AddMinutes(-10), expireDate, true, CurrentContext.CurrentUser.UserID);
                    cookieToken = new HttpCookie(Tools.MobileCookieName());
                    Tools.AddCookie(cookieToken, expireDate, FormsAuthentication.Encrypt(ticket));
                    Logging.LogExtendedMsg(26020, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Add a token cookie"); 

                }

                // The count is raised only for users who had no persistent token, so renewals do
                // not raise MobileCount; the new count is then saved to the profile.
                if (CurrentContext.CurrentUser.HasPersistentToken == false)
                {
                    CurrentContext.CurrentUser.MobileCount++;
                    CurrentContext.CurrentUser.SetProfileMobileCount();
                }

                return new Success();
            }
            catch (Exception e)
            {
                // Any failure is logged as event 26021 and rethrown, so no Success state is
                // returned.
                Logging.LogExtendedMsg(26021, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + e.Message);
                Logging.LogMsg(e.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 26021, "", null, CurrentContext.CurrentUser.UserID);
                throw (e);
            }

        } // Initialize()
    } // Register_Cookie_Browser
} // namespace MFA.WebControls.FoundationClasses

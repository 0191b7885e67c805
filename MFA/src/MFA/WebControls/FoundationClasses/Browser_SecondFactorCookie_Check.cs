/*
 * Chooses the next authentication state by looking for a persistent browser cookie that ties this
 * browser to the current user. Initialize is the only entry point. On a kiosk machine it ignores
 * the cookie and routes on the permanent-browser request and GUIMode alone. On any other machine
 * it reads and decrypts the cookie, sets HasPersistentToken and PersistentTokenExpired on
 * CurrentContext.CurrentUser, and routes on those two flags. It returns the next State to its
 * caller, and any exception is logged and then rethrown.
 */
using MFA.Utilities;
using NorsaNo.Environment;
using NorsaNo.Foundation.Enumeration;
using System;
using System.Linq;
using System.Web;
using System.Web.Security;

namespace MFA.WebControls.FoundationClasses
{
    [Serializable]
    public class Browser_SecondFactorCookie_Check : Browser_SecondFactor_Check_Base
    {
        #region Declarations
        #endregion

        #region Constructors
        public Browser_SecondFactorCookie_Check() : base(MFAEnums.UserState.MFC_Browser_Second_Factor_Cookie_Check) 
        {
            // _stateName prefixes most of the log messages this class writes.
            _stateName = "Browser_SecondFactorCookie_Check";            
        }
        #endregion

        #region Methods
        /// <summary>
        /// Apart from logging, the only context this method changes directly is the two token flags
        /// on the current user, and it changes them only on the non-kiosk path.
        /// </summary>
        public override State Initialize()
        {
            try
            {
                Logging.LogMsg(_stateName + ".Initialize: Tools.MobileCookieName() = " + Tools.MobileCookieName(), Logging.LOGDEBUG, (int)Logging.LogVerbosity.Complex, (int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK, "", null, CurrentContext.CurrentUser.UserID);
                // Kiosk (public-mode) machines never have their cookie read, so HasPersistentToken
                // and PersistentTokenExpired keep whatever values they already held.
                if (CurrentContext.Machine.IsKiosk){
                    Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK, (int)Logging.LogVerbosity.Complex, CurrentContext.CurrentUser.UserID, _stateName + " - public mode, no need to check cookie");

                    // A request to install a permanent browser outranks GUIMode and goes straight
                    // to registration method selection; the same test recurs in the branches
                    // below.
                    if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser){
                        return new Browser_RegistrationMethod_Selection();
                    } 
                    else 
                    {
                        // With no cookie check, only SequentialAuth goes on to the password step.
                        // NotSpecified and Success end in Success, while FormAdapter,
                        // ChangePassword_Success, SingleSignOn, EnrollmentError and any unlisted
                        // mode end in Failure.
                        switch (ApplianceEnvironment.Workflow.GUIMode)
                        {
                            case MFAEnums.GUIMode.SequentialAuth:
                                return new Cookie_Check_Password();                                                                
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
                    // The indexer yields null when the request carries no cookie of that name, and
                    // both flags then stay false.
                    HttpCookie myCookie = HttpContext.Current.Request.Cookies[Tools.MobileCookieName()];
                    Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK_EXISTS, (int)Logging.LogVerbosity.Complex, CurrentContext.CurrentUser.UserID, _stateName + " - The cookie '" + Tools.MobileCookieName() + "' exists: " + (myCookie == null ? "No" : "Yes"));
                    // Both flags are cleared before parsing so that a missing, undecryptable or
                    // non-matching cookie reads as no token, whatever the flags held before.
                    CurrentContext.CurrentUser.HasPersistentToken = false;
                    CurrentContext.CurrentUser.PersistentTokenExpired = false;
                    if (myCookie != null)
                    {
                        FormsAuthenticationTicket ticket = null;
                        // A value that cannot be decrypted is logged at Basic verbosity and leaves
                        // ticket null, so it is treated like an absent cookie instead of reaching
                        // the outer handler and being rethrown.
                        try
                        {
                            ticket = FormsAuthentication.Decrypt(myCookie.Value);
                        }
                        catch (Exception ex1)
                        {
                            Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK_DECRYPT_ERROR, (int)Logging.LogVerbosity.Basic, CurrentContext.CurrentUser.UserID, "Cannot decrypt cookie value: " + ex1.Message);
                        }
                        if (ticket != null)
                        {
                            Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK_SUCCESS, (int)Logging.LogVerbosity.Complex, CurrentContext.CurrentUser.UserID, string.Format("The cookie '{0}' value can be decrypted - UserData:{1}, Token issue date:{2}", Tools.MobileCookieName(), ticket.UserData, ticket.IssueDate.ToString()));
                            // UserData is treated as a comma-separated list of user IDs, and both
                            // sides are lowered before comparing. For example, "u1,U2" becomes
                            // ["u1","u2"] and matches UserID "U2". Entries are not trimmed, so
                            // "u1, u2" does not match "u2".
                            if (ticket.UserData.ToLower().Split(',').Contains(CurrentContext.CurrentUser.UserID.ToLower()))
                            {
                                CurrentContext.CurrentUser.HasPersistentToken = true;
                                // A matching ticket counts as expired when the forms ticket itself
                                // has expired or was issued at or before the user's
                                // MobileResetDate. A ticket issued exactly at the reset time is
                                // therefore expired, so a mobile reset invalidates every cookie
                                // issued up to that moment.
                                if (ticket.Expired || ticket.IssueDate <= CurrentContext.CurrentUser.MobileResetDate)
                                {
                                    CurrentContext.CurrentUser.PersistentTokenExpired = true;
                                }
                            }
                        }
                    }
                    // Only a present, matching and unexpired token enters this branch. An expired
                    // token falls through to the fallback and no-token routing below, with
                    // HasPersistentToken still true.
                    if (CurrentContext.CurrentUser.HasPersistentToken && !CurrentContext.CurrentUser.PersistentTokenExpired)
                    {
                        if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser)
                        {
                            return new Browser_RegistrationMethod_Selection();
                        }
                        else
                        {
                            // With a valid cookie, SequentialAuth, MultiPage and
                            // ChangePassword_Success go to the password step. SingleDropDown,
                            // SinglePage, EnrollmentError, NotSpecified and Success go to
                            // Register_Cookie_Browser, and FormAdapter and SingleSignOn go to
                            // method selection.
                            switch (ApplianceEnvironment.Workflow.GUIMode)
                            {
                                case MFAEnums.GUIMode.SequentialAuth:
                                case MFAEnums.GUIMode.MultiPage:
                                case MFAEnums.GUIMode.ChangePassword_Success:
                                    return new Cookie_Check_Password();                                    
                                case MFAEnums.GUIMode.SingleDropDown:
                                case MFAEnums.GUIMode.SinglePage:
                                    return new Register_Cookie_Browser();
                                case MFAEnums.GUIMode.FormAdapter:
                                case MFAEnums.GUIMode.SingleSignOn:
                                    return new Browser_RegistrationMethod_Selection();
                                case MFAEnums.GUIMode.EnrollmentError:
                                case MFAEnums.GUIMode.NotSpecified:
                                case MFAEnums.GUIMode.Success:
                                    return new Register_Cookie_Browser();
                                default:
                                    return new Failure();                                                                                                    
                            }
                        }
                    }
                    else if (CurrentContext.Machine.UseJava && !CurrentContext.Machine.IsKiosk
                        && ApplianceEnvironment.Workflow.AllowFallBack == MFAEnums.AllowFallBack.MobileCookie_to_Java
                        && PreviousUserState != MFAEnums.UserState.MFC_Second_Factor_Fail
                        && CurrentContext.Machine.FunctionalTokens != MFAEnums.AllowedTokens.Manual
                        && !CurrentContext.Machine.ValidPluginWithoutValidCert)
                    {
                        // This is reached only when the machine uses Java, the workflow allows
                        // falling back from the mobile cookie to Java, the previous state was not
                        // the second-factor failure, the functional tokens are not Manual, and the
                        // machine's ValidPluginWithoutValidCert flag is false. The previous-state
                        // test keeps a user who has just failed the second factor from being sent
                        // to this fallback again.
                        return new Browser_SecondFactor_ManualLoad_Check();
                    }
                    else
                    {
                        // At this point the cookie is missing, unmatched or expired.
                        // HitMaxMobileCookieCount is consulted only when HasPersistentToken is
                        // false, so a user whose cookie matched but expired is never blocked by
                        // the device limit. When the limit is tested, it comes before the
                        // permanent-browser request.
                        switch (ApplianceEnvironment.Workflow.GUIMode)
                        {
                            case MFAEnums.GUIMode.SequentialAuth:
                                if (!CurrentContext.CurrentUser.HasPersistentToken && HitMaxMobileCookieCount())
                                {
                                    return new SecurityViolation_X509(_id, (int)MFAExt.MSG_STATUS.MSG_CERT_NOT_FOUND_BLOCKED_MAXDEVICE, "");
                                }                                                                
                                else if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser)
                                {
                                    return new Browser_RegistrationMethod_Selection();
                                }
                                else
                                {
                                    return new Cookie_Check_Password();
                                }                                                                                                          
                            // In these modes a missing or expired cookie always blocks with
                            // MSG_CERT_NOT_FOUND_BLOCKED, and the device count is not tested.
                            case MFAEnums.GUIMode.ChangePassword_Success:
                            case MFAEnums.GUIMode.EnrollmentError:
                            case MFAEnums.GUIMode.FormAdapter:
                            case MFAEnums.GUIMode.SingleSignOn:
                                return new SecurityViolation_X509(_id, (int)MFAExt.MSG_STATUS.MSG_CERT_NOT_FOUND_BLOCKED, "");                                        
                            case MFAEnums.GUIMode.MultiPage:
                            case MFAEnums.GUIMode.SingleDropDown:
                            case MFAEnums.GUIMode.SinglePage:
                                // These page modes ignore the permanent-browser request here and
                                // go to method selection unless the device limit is hit.
                                if (!CurrentContext.CurrentUser.HasPersistentToken && HitMaxMobileCookieCount())
                                {
                                    return new SecurityViolation_X509(_id, (int)MFAExt.MSG_STATUS.MSG_CERT_NOT_FOUND_BLOCKED_MAXDEVICE, "");                                    
                                }
                                else
                                {
                                    return new Browser_RegistrationMethod_Selection();
                                }                                                                
                            case MFAEnums.GUIMode.NotSpecified:
                            case MFAEnums.GUIMode.Success:
                                if (!CurrentContext.CurrentUser.HasPersistentToken && HitMaxMobileCookieCount())
                                {
                                    return new SecurityViolation_X509(_id, (int)MFAExt.MSG_STATUS.MSG_CERT_NOT_FOUND_BLOCKED_MAXDEVICE, "");                                    
                                }
                                else if (CurrentContext.CurrentUser.FinalState != null && CurrentContext.CurrentUser.FinalState.State == ContextUserFinalState.Install_Permanent_Browser)
                                {
                                    return new Browser_RegistrationMethod_Selection();
                                }
                                else
                                {
                                    return new Register_Cookie_Browser();
                                }
                            default:
                                return new Failure();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is written both as an extended message and as an error entry, then
                // rethrown, so no state is returned.
                Logging.LogExtendedMsg((int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK_ERROR, (int)Logging.LogVerbosity.Basic, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + ex.Message);
                Logging.LogMsg(ex.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, (int)MFAExtendedLoggingMessage.MFC_BROWSER_SECOND_FACTOR_COOKIE_CHECK_ERROR, "", null, CurrentContext.CurrentUser.UserID);
                throw ex;
            }
        }
        #endregion
    }
}

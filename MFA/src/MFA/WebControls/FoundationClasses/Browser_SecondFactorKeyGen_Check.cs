/*
 * Chooses the next state for the key-generation path of the second-factor check, which proceeds
 * only with the plain MFA product. Any other product ends in SecurityViolation_X509 with code 900
 * and this state's _id. Under MFA, a user whose FinalState is SiteUserProvides is sent to
 * Browser_RegistrationMethod_Selection in ManageKeysFiles, Validate and RegisterMobile modes.
 * Otherwise ManageKeysFiles asks for the standard password, and the two validation modes go to
 * Register_X509_Browser_Request. Those three modes also clear the machine's kiosk flag, while all
 * other modes go to method selection with the flag left as it was.
 */
using System;
using System.Web;
using MFA;
using MFA.Utilities;
using NorsaNo.Environment;

namespace MFA.WebControls.FoundationClasses
{
    [Serializable]
    public class Browser_SecondFactorKeyGen_Check : Browser_SecondFactor_Check_Base
    {
        public Browser_SecondFactorKeyGen_Check()
            : base(MFAEnums.UserState.Browser_SecondFactorKeyGen_Check)
        {
            _stateName = "Browser_SecondFactorKeyGen_Check";
        }
        public override State Initialize()
        {
            // This entry is logged before the try block, so it appears even when the routing below
            // throws.
            Logging.LogMsg(this._stateName + ".Initialize", Logging.LOGDEBUG, -1, -1, "", null, CurrentContext.CurrentUser.UserID);

            try
            {
                State newstate;
                if (ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.MFA)
                {
                    switch (ApplianceEnvironment.Workflow.GUIMode)
                    {
                        case MFAEnums.GUIMode.ManageKeysFiles:
                            // FinalState is checked for null first, and a null FinalState is
                            // handled the same as any state other than SiteUserProvides.
                            if (CurrentContext.CurrentUser.FinalState != null
                                && CurrentContext.CurrentUser.FinalState.State == global::NorsaNo.Foundation.Enumeration.ContextUserFinalState.SiteUserProvides)
                            {
                                newstate = new Browser_RegistrationMethod_Selection();
                            }
                            else
                            {
                                newstate = new Standard_Check_Password();
                            }
                            CurrentContext.Machine.IsKiosk = false;
                            break;
                        case MFAEnums.GUIMode.Validate:
                        case MFAEnums.GUIMode.RegisterMobile:
                            if (CurrentContext.CurrentUser.FinalState != null
                                && CurrentContext.CurrentUser.FinalState.State == global::NorsaNo.Foundation.Enumeration.ContextUserFinalState.SiteUserProvides)
                            {
                                newstate = new Browser_RegistrationMethod_Selection();
                            }
                            else
                            {
                                newstate = new Register_X509_Browser_Request();
                            }
                            CurrentContext.Machine.IsKiosk = false;
                            break;
                        // Any mode not listed above, such as an enroll form, goes to method
                        // selection without touching IsKiosk.
                        default:
                            newstate = new Browser_RegistrationMethod_Selection();
                            break;
                    }
                }
                else
                {
                    newstate = new SecurityViolation_X509(_id, 900, "");
                }
                return newstate;
            }
            catch (Exception ex)
            {
                // Logging.GetErrorID supplies a fresh id that tags this failure's log entry before
                // the exception is rethrown.
                int logid = Logging.GetErrorID();
                Logging.LogMsg(this._stateName + ".catch:exc:" + ex.Message, Logging.LOGERROR, -1, logid, "", null, CurrentContext.CurrentUser.UserID);
                throw (ex);
            }
        }
    }
}

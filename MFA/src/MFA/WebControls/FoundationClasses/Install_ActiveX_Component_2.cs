/*
 * Routes the result of the second install step. An installed plugin leads to certificate
 * registration: HardKey and Seeder tokens take Register_X509_Browser_Request, and any other token
 * value takes Register_X509_Browser_Start. A plugin that is still absent ends in Success. The
 * constructor writes an info log entry each time the state is created.
 */
using System;
using System.Web;

using MFA;
using MFA.Utilities;
using MFA.WebControls;
using NorsaNo.Environment;

namespace MFA.WebControls.FoundationClasses
{
    [Serializable]
    public class Install_ActiveX_Component_2 : State
    {
        public Install_ActiveX_Component_2()
            : base(MFAEnums.UserState.Install_ActiveX_Component_2)
        {
            _stateName = "Install_ActiveX_Component_2";
            Logging.LogExtendedMsg(25010, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Install ActiveX/Java-plugin component state 2.", Logging.LogProviderMFC);
        }

        public override void OnResult(object o, ResultArgs args)
        {
            try
            {
                base.OnResult(o, args);

                // A missing plugin is not treated as an error here, and the flow completes with
                // Success without registering a certificate.
                if (args.IsActiveXInstalled)
                {
                    if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.HardKey)
                    {
                        ((StateMachine)o).Next(new Register_X509_Browser_Request());
                    }
                    else if (CurrentContext.Machine.FunctionalTokens == MFAEnums.AllowedTokens.Seeder)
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
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // The error is logged under id 25011 to both logs and rethrown. A
                // ThreadAbortException is swallowed without logging.
                Logging.LogExtendedMsg(25011, Logging.LOGERR, CurrentContext.CurrentUser.UserID, this._stateName + " - Exception error: " + e.Message, Logging.LogProviderMFC);
                Logging.LogMsg(e.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 25011, "", null, CurrentContext.CurrentUser.UserID);
                throw (e);
            }
        }
    }
}

/*
 * Routes the result reported on the plugin-install step. If the plugin reports itself installed,
 * the flow continues to Browser_SecondFactorX509FallBack_Check to read the certificate. The
 * exception is ManageKeysFiles mode: there, a session value "SafIn" that exists but is not
 * "isInstalled" sends the user to Standard_Check_Password. If the plugin is still missing,
 * ManageKeysFiles goes to the standard password and every other mode goes to
 * Browser_SecondFactor_Check.
 */
using System;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using MFA;
using MFA.Utilities;
using MFA.WebControls;
using NorsaNo.Environment;

namespace MFA.WebControls.FoundationClasses
{
    [Serializable]
    public class Install_ActiveX_Component : State
    {
        public Install_ActiveX_Component()
            : base(MFAEnums.UserState.Install_ActiveX_Component)
        {
            _stateName = "Install_ActiveX_Component";
            // Because this is logged in the constructor, the entry is written each time this state
            // is created, before any result arrives.
            Logging.LogExtendedMsg(25000, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Install ActiveX/Java-plugin component state.", Logging.LogProviderMFC);
        }

        public override void OnResult(object o, ResultArgs args)
        {
            try
            {
                Logging.LogMsg(this._stateName + ".OnResult: switch - args.Result = " + args.Result.ToString(), Logging.LOGDEBUG, -1, -1, "", null, CurrentContext.CurrentUser.UserID);

                // The base handling runs first, and args.IsActiveXInstalled alone decides the
                // branch below.
                base.OnResult(o, args);

                if (args.IsActiveXInstalled)
                {
                    if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.Validate)
                    {
                        // Only Validate mode clears the kiosk flag before the certificate check.
                        CurrentContext.Machine.IsKiosk = false;
                        ((StateMachine)o).Next(new Browser_SecondFactorX509FallBack_Check());
                    }
                    else if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.ManageKeysFiles)
                    {
                        // A missing SafIn value is handled like "isInstalled". The comparison is
                        // case-sensitive and is made on the value's string form.
                        if (HttpContext.Current.Session["SafIn"] != null)
                        {
                            if (HttpContext.Current.Session["SafIn"].ToString() == "isInstalled")
                            {
                                ((StateMachine)o).Next(new Browser_SecondFactorX509FallBack_Check());
                            }
                            else
                            {
                                ((StateMachine)o).Next(new Standard_Check_Password());
                            }
                        }
                        else
                        {
                            ((StateMachine)o).Next(new Browser_SecondFactorX509FallBack_Check());
                        }
                    }
                    else
                    {
                        ((StateMachine)o).Next(new Browser_SecondFactorX509FallBack_Check());
                    }
                }
                else
                {
                    if (ApplianceEnvironment.Workflow.GUIMode == MFAEnums.GUIMode.ManageKeysFiles)
                    {
                        ((StateMachine)o).Next(new Standard_Check_Password());
                    }
                    else
                    {
                        ((StateMachine)o).Next(new Browser_SecondFactor_Check());
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // The error is logged under id 25001 to both logs and rethrown. A
                // ThreadAbortException is swallowed without logging.
                Logging.LogExtendedMsg(25001, Logging.LOGERR, CurrentContext.CurrentUser.UserID, this._stateName + " - Exception error: " + e.Message, Logging.LogProviderMFC);
                Logging.LogMsg(e.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 25001, "", null, CurrentContext.CurrentUser.UserID);
                throw (e);
            }
        }
    }
}

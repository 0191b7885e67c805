/*
 * Drives the certificate-registration states by reacting to results reported back from the
 * browser. The base class's sealed OnResult logs each result and turns result code 999 into an
 * X509 security violation. Every other result goes to the OnResultAction hook, which
 * Register_X509_Browser_Start overrides to continue to the certificate request, report a failure,
 * or install the browser component.
 */
using System;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Web.UI.WebControls; 
using MFA.NorsaNo.Resource;
using MFA.Utilities;

namespace MFA.WebControls.FoundationClasses
{
    /// <summary>
    /// Base class for certificate states
    /// </summary>
    [Serializable]
    public class Register_X509_Browser_Base : State
    {
        protected Register_X509_Browser_Base(MFAEnums.UserState s)
            : base(s)
        {
            _stateName = "Register_X509_Browser_Base";
        }

        /// <param name="o"></param>
        /// <param name="args"></param>
        public sealed override void OnResult(Object o, ResultArgs args)
        {
            // OnResult is sealed so derived states cannot bypass the 999 check; they customise
            // behaviour through OnResultAction instead. The base handler runs before the check.
            Logging.LogMsg(_stateName + ".OnResult: args = " + args.Result.ToString(), Logging.LOGDEBUG, -1, -1, "", null, "");
            base.OnResult(o, args);

            if (args.Result == 999)
            {
                ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result, args.Message));
            }
            else
            {
                OnResultAction(o, args);
            }
        }

        /// <summary>
        /// The hook is empty by default, so a derived state that does not override it leaves the
        /// machine where it is for any result other than 999.
        /// </summary>
        protected virtual void OnResultAction(Object o, ResultArgs args)
        {
        }
    } // Register_x509_Browser_base

    [Serializable]
    public class Register_X509_Browser_Start : Register_X509_Browser_Base
    {
        public Register_X509_Browser_Start()
            : base(MFAEnums.UserState.Register_X509_Browser_Start)
        {
            _stateName = "Register_X509_Browser_Start";
            // Logged each time the state object is constructed, which includes every time
            // GetNextState selects it.
            Logging.LogExtendedMsg(27000, Logging.LOGINFO, CurrentContext.CurrentUser.UserID, "Start registering X509 with root cert"); 
       }

        protected override void OnResultAction(Object o, ResultArgs args)
        {
            try
            {
                // Result 1 means the root certificate was registered and moves on to the
                // certificate request. Any other value is a failure, which TwoStep products route
                // to SecurityViolation_X509_Continue and other products to SecurityViolation_X509,
                // both carrying the result code.
                if (args.IsActiveXInstalled)
                {
                    int certStatus = args.Result;
                    if (certStatus == 1) //root cert registration success
                    { 
                        Logging.LogExtendedMsg(27010, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "Registerd the root cert"); 
                        ((StateMachine)o).Next(new Register_X509_Browser_Request());
                    }
                    else //failed
                    {
                        Logging.LogExtendedMsg(27020, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, ConfigurationManager.AppSettings["msgCertInstallFailed"] + ": " + args.Result);
                        if (global::NorsaNo.Environment.ApplianceEnvironment.Workflow.ProductType == MFAEnums.ProductType.TwoStep)
                        {
                            ((StateMachine)o).Next(new SecurityViolation_X509_Continue(_id, args.Result, ""));
                        }
                        else
                        {
                            ((StateMachine)o).Next(new SecurityViolation_X509(_id, args.Result, ""));
                        }
                    }
                }
                else
                {
                    // When the component is not reported as installed, the result code is ignored
                    // and the component installation state follows.
                    Logging.LogExtendedMsg(27030, Logging.LOGWARN, CurrentContext.CurrentUser.UserID, "ActiveX/Java-plugin component is not installed or loaded correctly. To initiate the installation or reload it."); 
                    ((StateMachine)o).Next(new Install_ActiveX_Component_2());
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                //nothing to do, this is normal
            }
            catch (Exception e)
            {
                // As in the other states, ThreadAbortException is swallowed, while other
                // exceptions are logged as event 27001 and rethrown.
                Logging.LogExtendedMsg(27001, Logging.LOGERROR, CurrentContext.CurrentUser.UserID, _stateName + " - Exception error: " + e.Message);
                Logging.LogMsg(e.Message, Logging.LOGERROR, (int)Logging.LogVerbosity.Basic, 27001, "", null, "");
                throw (e);
            }
        }

    }
}

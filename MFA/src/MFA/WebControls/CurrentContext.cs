/*
 * Keeps per-user authentication objects in the ASP.NET session and appliance details in
 * application state. The session holds the current user, the authentication state machine and a
 * mobile flag; application state holds the appliance information. Each getter creates and stores
 * an object on first read, then returns the stored one on later reads. When there is no HTTP
 * context or session, a getter returns a new object that is not stored, so changes to it are lost
 * after the call, and the setters do nothing. The states in the state machine read CurrentUser and
 * Machine here, so all of them share one session entry per key.
 */
using System;
using System.Web;
using MFA.Utilities;
using MFA.WebControls.FoundationClasses;
using MFA.WebControls.Interfaces;
using NorsaNo.Foundation;
using NorsaNo.Foundation.Interface;

namespace MFA.WebControls
{
    /// <summary>
    /// Has no fields of its own; every value lives in the HttpContext session or application
    /// collections under fixed string keys that the getters and setters share.
    /// </summary>
    public class CurrentContext
    {
        /// <summary>
        /// Creates an empty ContextUser under MFACurrentUser on the first read in a session. The
        /// stored entry is cast to IContextUser, so any other type stored under that key makes the
        /// getter throw InvalidCastException.
        /// </summary>
        public static IContextUser CurrentUser
        {
            get
            {
                if (HttpContext.Current != null && HttpContext.Current.Session != null)
                {
                    object storedUser = HttpContext.Current.Session["MFACurrentUser"];
                    if (storedUser == null)
                    {
                        IContextUser user = new ContextUser();
                        HttpContext.Current.Session["MFACurrentUser"] = user;
                        return user;
                    }
                    else
                    {
                        return (IContextUser)storedUser;
                    }
                }
                else
                {
                    return new ContextUser();
                }
            }
            set
            {
                if (HttpContext.Current != null && HttpContext.Current.Session != null)
                {
                    HttpContext.Current.Session["MFACurrentUser"] = value;
                }
            }
        }

        /// <summary>
        /// Reuses the session user only when its UserID matches userId, ignoring case. For example,
        /// a stored "Alice" with a requested "ALICE" returns the stored object and ignores
        /// loadProfile and runAnalyzeEngine. A requested "bob" builds a new ContextUser with those
        /// flags and replaces the session entry.
        /// </summary>
        public static IContextUser GetCurrentUser(string userId, bool loadProfile = true, bool runAnalyzeEngine = false)
        {
            IContextUser curUser = null;
            if (HttpContext.Current != null && HttpContext.Current.Session != null)
            {
                object storedUser = HttpContext.Current.Session["MFACurrentUser"];
                if (storedUser == null || !((IContextUser)storedUser).UserID.Equals(userId, StringComparison.InvariantCultureIgnoreCase))
                {
                    curUser = new ContextUser(userId, loadProfile, runAnalyzeEngine);
                    HttpContext.Current.Session["MFACurrentUser"] = curUser;
                }
                else
                {
                    curUser = (IContextUser)storedUser;
                }
            }
            else
            {
                curUser = new ContextUser(userId, loadProfile, runAnalyzeEngine);
            }

            return curUser;
        }

        /// <summary>
        /// Uses the same lazy pattern as CurrentUser, under the MFAStateMachine key. Without a
        /// session, every read yields a different new StateMachine, so a value such as IsKiosk set
        /// through one read is not seen by the next.
        /// </summary>
        public static StateMachine Machine
        {
            get
            {
                if (HttpContext.Current != null && HttpContext.Current.Session != null)
                {
                    object storedMachine = HttpContext.Current.Session["MFAStateMachine"];
                    if (storedMachine == null)
                    {
                        StateMachine machine = new StateMachine();
                        HttpContext.Current.Session["MFAStateMachine"] = machine;
                        return machine;
                    }
                    else
                    {
                        return (StateMachine)storedMachine;
                    }
                }
                else
                {
                    return new StateMachine();
                }
            }
            set
            {
                if (HttpContext.Current != null && HttpContext.Current.Session != null)
                {
                    HttpContext.Current.Session["MFAStateMachine"] = value;
                }
            }
        }

        /// <summary>
        /// The result is cached in application state, so all sessions share one instance. The first
        /// read builds it from CompanyClass resources and the machine name. new Guid throws if a
        /// GUID resource is null or not in GUID format.
        /// </summary>
        [Obsolete("Please use ApplianceEnvironment.ApplianceInfo")]
        public static IApplianceInformation ApplianceInfo
        {
            get
            {
                ApplianceInformation applianceInformation = null;
                if (HttpContext.Current != null && HttpContext.Current.Application != null)
                {
                    object storedInformation = HttpContext.Current.Application["ApplianceInformation"];
                    if (storedInformation == null)
                    {
                        applianceInformation = new ApplianceInformation();
                        applianceInformation.ApplianceGUID = new Guid(MFC.NorsaNo.License.CompanyClass.GetResource("ApplianceGUID"));
                        applianceInformation.ApplianceName = MFC.NorsaNo.License.CompanyClass.GetResource("ApplianceName");
                        applianceInformation.CompanyGUID = new Guid(MFC.NorsaNo.License.CompanyClass.GetResource("CompanyGUID"));
                        applianceInformation.CompanyName = MFC.NorsaNo.License.CompanyClass.GetResource("CompanyName");
                        applianceInformation.ApplianceMachineName = Environment.MachineName;
                        HttpContext.Current.Application["ApplianceInformation"] = applianceInformation;
                    }
                    else
                    {
                        applianceInformation = (ApplianceInformation)storedInformation;
                    }
                }
                else
                {
                    // Without application state, the object is rebuilt on every read and never
                    // cached.
                    applianceInformation = new ApplianceInformation();
                    applianceInformation.ApplianceGUID = new Guid(MFC.NorsaNo.License.CompanyClass.GetResource("ApplianceGUID"));
                    applianceInformation.ApplianceName = MFC.NorsaNo.License.CompanyClass.GetResource("ApplianceName");
                    applianceInformation.CompanyGUID = new Guid(MFC.NorsaNo.License.CompanyClass.GetResource("CompanyGUID"));
                    applianceInformation.CompanyName = MFC.NorsaNo.License.CompanyClass.GetResource("CompanyName");
                    applianceInformation.ApplianceMachineName = Environment.MachineName;
                }

                return applianceInformation;
            }
        }

        /// <summary>
        /// Returns false when there is no session or no stored flag. The boolMobileInclude entry
        /// must hold a bool for the cast to succeed.
        /// </summary>
        public static bool IsMobileDevice
        {
            get
            {
                bool isMobileDevice = false;
                if (HttpContext.Current != null && HttpContext.Current.Session != null)
                {
                    object storedFlag = HttpContext.Current.Session["boolMobileInclude"];
                    if (storedFlag != null)
                    {
                        isMobileDevice = (bool)storedFlag;
                    }
                }
                return isMobileDevice;
            }
            set
            {
                if (HttpContext.Current != null && HttpContext.Current.Session != null)
                {
                    HttpContext.Current.Session["boolMobileInclude"] = value;
                }
            }
        }
    }
}

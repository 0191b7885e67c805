/*
 * Decides whether a request may proceed based on the calling application reported in the
 * X-MS-Client-Application header. The constructor turns a semicolon-separated config value into a
 * match list; ValidateApp then reads the header from the current HttpContext, substitutes "*" when
 * it is absent or blank, checks it against the list, and applies the "Allow" or "Deny" rule. The
 * outcome is left in AllowAccess, so ValidateApp must run before that property is read, and any
 * exception there leaves it false.
 */
using MFA.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace NorsaNo.IdentityModel.RequestBlocking
{
    public class ApplicationAgent
    {
        private const string X_MS_KEY = "X-MS-Client-Application";
        private const string WILD_CARD = "*";

        private string accessRule;
        private List<string> applications;

        public bool AllowAccess { get; set; }

        /// <summary>
        /// A null value throws on Trim; a blank value gives an empty list, which matches nothing.
        /// "Outlook;;Teams" becomes two entries, and entries are kept untrimmed here because
        /// matching trims them.
        /// </summary>
        public ApplicationAgent(string rule, string value)
        {
            accessRule = rule;
            applications = string.IsNullOrEmpty(value.Trim()) ? new List<string>() : value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
        }

        /// <summary>
        /// An entry of "*" matches anything; any other entry matches when it occurs inside the
        /// remote value, ignoring case, so "outlook" matches "Microsoft Outlook 16". A
        /// whitespace-only entry trims to empty and therefore matches every value. Errors yield
        /// false.
        /// </summary>
        private bool IsRemoteAppAMatch(string remoteApp)
        {
            try
            {
                Debug.Show("[ApplicationAgent].[IsRemoteAppAMatch]: Method Begin");

                bool isMatch = false;

                // Need to loop through all possible values in our application list to ensure a match
                // can be made.
                foreach (string app in applications)
                {
                    Debug.Show(String.Format("[ApplicationAgent].[IsRemoteAppAMatch]: Validating remote app {0} against {1}", remoteApp, app));

                    // Check for wild card
                    if (app.Equals(WILD_CARD))
                    {
                        Debug.Show("[ApplicationAgent].[IsRemoteAppAMatch]: Wild card detected.");

                        isMatch = true;
                        break;
                    }
                    else
                    if (remoteApp.Trim().ToLower().Contains(app.Trim().ToLower()))
                    {
                        isMatch = true;
                        break;
                    }
                }

                Debug.Show(String.Format("[ApplicationAgent].[IsRemoteAppAMatch]: Found a match? {0}", isMatch));

                return isMatch;
            }
            catch (Exception ex)
            {
                Debug.Show(String.Format("[ApplicationAgent].[IsRemoteAppAMatch]: Exception: {0}", ex));

                return false;
            }
        }

        public void ValidateApp()
        {
            try
            {
                Debug.Show("[ApplicationAgent].[ValidateApp]: Method Begin");

                string appBeingUsed = string.Empty;

                if(HttpContext.Current.Request.Headers[X_MS_KEY] != null)
                {
                    appBeingUsed = HttpContext.Current.Request.Headers[X_MS_KEY].Trim();

                    Debug.Show(String.Format("[ApplicationAgent].[ValidateApp]: Found header key, {0}. With value {1}",
                        X_MS_KEY, appBeingUsed));
                }
                else
                {
                    Debug.Show("[ApplicationAgent].[ValidateApp]: Request keys not found. Defaulting value to '*'.");
                    // The substituted "*" matches only an entry that is "*" or a substring of it,
                    // so under Deny a request without the header passes unless the list holds a
                    // wildcard.
                    appBeingUsed = WILD_CARD;
                }

                // An empty header counts as a missing one
                if (appBeingUsed.Length == 0)
                {
                    Debug.Show("[ApplicationAgent].[ValidateApp]: Header value is 0 length. Defaulting value to '*'.");

                    appBeingUsed = WILD_CARD;
                }

                bool isMatch = IsRemoteAppAMatch(appBeingUsed);

                // Rule names are compared case-sensitively; any other value leaves AllowAccess as
                // it was, which is false on a new instance.
                switch (this.accessRule)
                {
                    case "Deny":
                        this.AllowAccess = !isMatch;
                        break;

                    case "Allow":
                        this.AllowAccess = isMatch;
                        break;
                }

                Debug.Show(String.Format("[ApplicationAgent].[ValidateApp]: Allow access set to {0}. Based on {1} rule.", this.AllowAccess, this.accessRule));
            }
            catch (Exception ex)
            {
                Debug.Show(String.Format("[ApplicationAgent].[ValidateApp]: Exception: {0}", ex));

                this.AllowAccess = false;
            }
        }
    }
}

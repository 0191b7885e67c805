/*
 * Decides whether a request may proceed based on the client user agent carried in the
 * X-MS-Client-User-Agent header, following the same steps as the application check. The
 * constructor splits a semicolon-separated config value into match entries; ValidateUserAgent
 * reads the header from the current HttpContext, falls back to "*" when it is missing or blank,
 * tests it with IsRemoteUserAgentAMatch and applies the "Allow" or "Deny" rule. The verdict is
 * stored in AllowAccess for the caller to read, and any exception sets it to false.
 */
using MFA.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace NorsaNo.IdentityModel.RequestBlocking
{
    public class UserAgentAgent
    {
        private const string X_MS_KEY = "X-MS-Client-User-Agent";
        private const string WILD_CARD = "*";

        private string accessRule;
        private List<string> userAgents;

        public bool AllowAccess { get; set; }

        public UserAgentAgent(string rule, string value)
        {
            accessRule = rule;
            // A null value throws on Trim; a blank one leaves the list empty, so Allow refuses and
            // Deny admits every request.
            userAgents = string.IsNullOrEmpty(value.Trim()) ? new List<string>() : value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
        }

        /// <summary>
        /// Matches on "*" or on a case-insensitive substring: entry "curl" matches "curl/8.0". A
        /// space-only entry trims to empty and matches everything. Errors return false rather than
        /// propagating.
        /// </summary>
        private bool IsRemoteUserAgentAMatch(string remoteUserAgent)
        {
            try
            {
                Debug.Show("[UserAgentAgent].[IsRemoteUserAgentAMatch]: Method Begin");

                bool isMatch = false;

                // Need to loop through all possible values in our user agent list to ensure a match
                // can be made.
                foreach (string userAgent in userAgents)
                {
                    Debug.Show(String.Format("[UserAgentAgent].[IsRemoteUserAgentAMatch]: Validating remote user agent {0} against {1}",
                        remoteUserAgent, userAgent));

                    // Check for wild card
                    if (userAgent.Equals(WILD_CARD))
                    {
                        Debug.Show("[UserAgentAgent].[IsRemoteUserAgentAMatch]: Wild card detected.");

                        isMatch = true;
                        break;
                    }
                    else
                    if (remoteUserAgent.Trim().ToLower().Contains(userAgent.Trim().ToLower()))
                    {
                        isMatch = true;
                        break;
                    }
                }

                Debug.Show(String.Format("[UserAgentAgent].[IsRemoteUserAgentAMatch]: Found a match? {0}", isMatch));

                return isMatch;
            }
            catch (Exception ex)
            {
                Debug.Show(String.Format("[UserAgentAgent].[IsRemoteUserAgentAMatch]: Exception {0}", ex));

                return false;
            }
        }

        public void ValidateUserAgent()
        {
            try
            {
                Debug.Show("[UserAgentAgent].[ValidateUserAgent]: Method Begin");

                string userAgentBeingUsed = string.Empty;

                if(HttpContext.Current.Request.Headers[X_MS_KEY] != null)
                {
                    userAgentBeingUsed = HttpContext.Current.Request.Headers[X_MS_KEY].Trim();

                    Debug.Show(String.Format("[UserAgentAgent].[ValidateUserAgent]: Found header key, {0}. With value {1}",
                        X_MS_KEY, userAgentBeingUsed));
                }
                else
                {
                    Debug.Show("[UserAgentAgent].[ValidateUserAgent]: Request keys not found. Defaulting value to '*'.");
                    // A missing header becomes "*", which only a wildcard entry or a substring of
                    // "*" matches, so Deny lets such requests through.
                    userAgentBeingUsed = WILD_CARD;
                }

                // An empty header counts as a missing one
                if (userAgentBeingUsed.Length == 0)
                {
                    Debug.Show("[UserAgentAgent].[ValidateUserAgent]: Header value is 0 length. Defaulting value to '*'.");

                    userAgentBeingUsed = WILD_CARD;
                }

                bool isMatch = IsRemoteUserAgentAMatch(userAgentBeingUsed);

                // Rule names are case-sensitive; an unrecognised rule leaves AllowAccess
                // unchanged.
                switch (this.accessRule)
                {
                    case "Deny":
                        this.AllowAccess = !isMatch;
                        break;

                    case "Allow":
                        this.AllowAccess = isMatch;
                        break;
                }

                Debug.Show(String.Format("[UserAgentAgent].[ValidateUserAgent]: Allow access set to {0}. Based on {1} rule.",
                    this.AllowAccess, this.accessRule));
            }
            catch (Exception ex)
            {
                Debug.Show(String.Format("[UserAgentAgent].[ValidateUserAgent]: Exception: {0}", ex));

                // HttpContext.Current is null outside a request, so calling this there lands here
                // and refuses access.
                this.AllowAccess = false;
            }
        }
    }
}

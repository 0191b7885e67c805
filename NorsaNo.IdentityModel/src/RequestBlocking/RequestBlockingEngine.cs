/*
 * Builds one agent per rule type from the "requestBlockingSection" configuration section and
 * combines their verdicts for the current request. The constructor reads the enabled flag, the
 * AND/OR condition and the rules once; IsRequestValid then runs each configured agent, which
 * stores its verdict in AllowAccess, and joins those verdicts by the condition. A missing section,
 * disabled blocking or an unknown condition lets every request through.
 */
using MFA.Utilities;
using System;
using System.Configuration;
using System.Web;

namespace NorsaNo.IdentityModel.RequestBlocking
{
    public class RequestBlockingEngine
    {
        private IPAddressAgent ipAgent;
        private ApplicationAgent appAgent;
        private UserAgentAgent userAgent;

        private bool enableBlocking;
        private string blockingCondition;

        /// <summary>
        /// Agents for types with no rule stay null, which IsRequestValid relies on.
        /// </summary>
        public RequestBlockingEngine()
        {
            RequestBlockingSection section = ConfigurationManager.GetSection("requestBlockingSection") as RequestBlockingSection;

            if(section != null)
            {
                enableBlocking = section.Enabled;
                blockingCondition = section.Condition;

                Debug.Show(String.Format("[RequestBlockingEngine].[RequestBlockingEngine]: Blocking enabled = {0}, Blocking logic = {1}",
                    enableBlocking, blockingCondition));

                // Each type keeps one agent: a later rule of the same type replaces the earlier
                // one, and rules of any other type are ignored.
                foreach (AccessRuleElement ar in section.Rules)
                {
                    switch(ar.Type)
                    {
                        case "IPAddress":
                            Debug.Show(String.Format("[RequestBlockingEngine].[RequestBlockingEngine]: IP blocking rule {0} for {1}", ar.Rule, ar.Value));
                            ipAgent = new IPAddressAgent(ar.Rule, ar.Value);
                            break;

                        case "Application":
                            Debug.Show(String.Format("[RequestBlockingEngine].[RequestBlockingEngine]: App blocking rule {0} for {1}", ar.Rule, ar.Value));
                            appAgent = new ApplicationAgent(ar.Rule, ar.Value);
                            break;

                        case "UserAgent":
                            Debug.Show(String.Format("[RequestBlockingEngine].[RequestBlockingEngine]: User agent blocking rule {0} for {1}", ar.Rule, ar.Value));
                            userAgent = new UserAgentAgent(ar.Rule, ar.Value);
                            break;
                    }
                }
            }
            else
            {
                Debug.Show("[RequestBlockingEngine].[RequestBlockingEngine]: Blocking configuration not found.");

                enableBlocking = false;
            }
        }

        public bool IsRequestValid()
        {
            Debug.Show("[RequestBlockingEngine].[IsRequestValid]: Method Begin");

            if (!this.enableBlocking)
            {
                Debug.Show("[RequestBlockingEngine].[IsRequestValid]: Blocking is disabled. Returning true.");
                return true;
            }

            // Gather IP address
            string forwardedIp = HttpContext.Current.Request.Headers["X-MS-Forwarded-Client-IP"];
            string remoteIp = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];

            // A type with no rule has no say: it counts as allowing under AND and as refusing under OR.
            ipAgent?.ValidateIp(forwardedIp, remoteIp);
            appAgent?.ValidateApp();
            userAgent?.ValidateUserAgent();

            // The condition is compared case-sensitively, so "and" or a null condition falls to
            // the default and allows the request.
            switch(blockingCondition)
            {
                case "AND":
                    Debug.Show(String.Format("[RequestBlockingEngine].[IsRequestValid]: AND results (IP:{0} && App:{1} && UA:{2})",
                        ipAgent?.AllowAccess, appAgent?.AllowAccess, userAgent?.AllowAccess));
                    // With IP allowed and App refused, the result is false; with no agents
                    // configured at all, it is true.
                    return (ipAgent?.AllowAccess ?? true) && (appAgent?.AllowAccess ?? true) && (userAgent?.AllowAccess ?? true);

                case "OR":
                    Debug.Show(String.Format("[RequestBlockingEngine].[IsRequestValid]: OR results (IP:{0} || App:{1} || UA:{2})",
                        ipAgent?.AllowAccess, appAgent?.AllowAccess, userAgent?.AllowAccess));
                    // With only an IP agent that refuses, the result is false; with no agents at
                    // all, every request is refused.
                    return (ipAgent?.AllowAccess ?? false) || (appAgent?.AllowAccess ?? false) || (userAgent?.AllowAccess ?? false);

                default:
                    Debug.Show("[RequestBlockingEngine].[IsRequestValid]: Unknown blocking condition. Defaulting to true.");
                    return true;
            }
        }
    }
}

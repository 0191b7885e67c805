/*
 * Entry point for WS-Federation passive requests on the identity provider side. Start takes the
 * user ID from the post-authentication cookie and makes it the current principal. It then reads a
 * WS-Federation message from the query string, or builds a sign-in message from configuration, and
 * dispatches by message type to sign-in, sign-out or sign-out cleanup. Sign-in runs the request
 * through WSFedSecurityTokenService and writes the token response, while the sign-out paths only
 * clear forms authentication.
 */
namespace NorsaNo.IdentityModel.WSFederation
{
    using System;
    using System.Linq;
    using System.Web;
    using System.IdentityModel;
    using System.IdentityModel.Services;
    using System.Security.Principal;
    using System.Collections.Specialized;

    using MFA.Utilities;
    using NorsaNo.IdentityModel.Environment;

    public static class WSFedService
    {
        public static void Start()
        {
            Logging.LogExtendedMsg(40601, System.Diagnostics.TraceEventType.Information, 1, string.Empty,
                    string.Format("[WSFedService].[Start] WSFedService invoked with: '{0}'", HttpContext.Current.Request.QueryString),
                    "[WSFedService].[Start]",
                    null);
            // The value may be the "EMPTY" or "Empty" placeholder, which still becomes the
            // principal's name and the profile user.
            string upn = WSFedEnvironment.LoginUserIDFromPostAuthCookie; //用户认证结果，假设用户通过认证
            GenericIdentity id = new GenericIdentity(upn); //通过用户UPN创建用户身份，无密码和授权角色
            // With null roles, the principal is in no role.
            GenericPrincipal principal = new GenericPrincipal(id, null);
            HttpContext.Current.User = principal; //同时将用户识别结果赋予HttpContext的用户属性
            HttpContext.Current.Profile.Initialize(upn, true);

            try
            {
                WSFederationMessage msg = RetrieveWSFederationMessage();

                Debug.Show("[WSFedService].[Start]: WS-Fed request message created.");
                SignInRequestMessage signInMsg = msg as SignInRequestMessage;

                if (signInMsg != null)
                {
                    Debug.Show("[WSFedService].[Start]: Process Sign in request");
                    StartSignIn(signInMsg, principal);
                    return;
                }

                SignOutRequestMessage signOutMsg = msg as SignOutRequestMessage;
                if (signOutMsg != null)
                {
                    Debug.Show("[WSFedService].[Start]: Process Sign out request");
                    StartSignOut(signOutMsg);
                    return;
                }

                SignOutCleanupRequestMessage cleanupMsg = msg as SignOutCleanupRequestMessage;
                if (cleanupMsg != null)
                {
                    Debug.Show("[WSFedService].[Start]: Process Sign out cleanup request");
                    StartSignOutCleanUp(cleanupMsg);
                    return;
                }

                // Response.End throws ThreadAbortException, which the first catch below takes.
                Debug.Show(String.Format("[WSFedService].[Start]: Unsupported message type, {0}", msg.GetType().Name));
                HttpContext.Current.Response.Write("WS-Federation action could not be determined from request.");
                HttpContext.Current.Response.End();
            }
            catch (System.Threading.ThreadAbortException tae)
            {
                // Do nothing there may be a response.redirect causing the thread abort
            }
            catch (Exception ex)
            {
                // Other failures, including those thrown from StartSignIn outside its own catch,
                // end with a fixed error message. The detail appears only in the debug log.
                Debug.Show(String.Format("[WSFedService].[Start]: Exception occurred, {0}", ex));
                HttpContext.Current.Response.Write("NorsaNo is unable to process WS-Federation posts at this time. Review debug logs and configuration.<br/>");
                HttpContext.Current.Response.End();
                return;
            }
        }

        /// <summary>
        /// A wa parameter means a full WS-Federation message is in the URL. A request without one
        /// becomes an IdP-initiated sign-in to SAMLAudience, with the configured reply URL and
        /// SAMLConsumer as context.
        /// </summary>
        private static WSFederationMessage RetrieveWSFederationMessage()
        {
            WSFederationMessage ret = null;

            // HasKeys rejects a query holding only keyless values. For example,
            // "?wa=wsignin1.0&wtrealm=urn:app" is parsed, while "?foo" or no query falls to the
            // configured message.
            if (HttpContext.Current.Request.QueryString.HasKeys() && HttpContext.Current.Request.QueryString["wa"] != null)
            {
                Debug.Show(string.Format("[WSFedService].[RetrieveWSFederationMessage]: Retrieving message from URL: {0}", HttpContext.Current.Request.Url));
                ret = WSFederationMessage.CreateFromUri(HttpContext.Current.Request.Url);
            }
            else
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("wa", "wsignin1.0");
                nvc.Add("wtrealm", SASetting.SAMLAudience);
                nvc.Add("wreply", SASetting.SAMLWSReplyUrl);
                nvc.Add("wctx", SASetting.SAMLConsumer);

                Debug.Show(string.Format("[WSFedService].[RetrieveWSFederationMessage]: Building message from config: {0}, {1}, {2}", nvc["wa"], nvc["wtrealm"], nvc["wreply"]));
                ret = WSFederationMessage.CreateFromNameValueCollection(HttpContext.Current.Request.Url, nvc);
            }

            return ret;
        }

        /// <summary>
        /// Only clears the forms authentication ticket, and writes no redirect or response body
        /// here.
        /// </summary>
        public static void StartSignOut(SignOutRequestMessage msg)
        {
            Debug.Show("[WSFedService].[StartSignOut]: Method begin");
            System.Web.Security.FormsAuthentication.SignOut();
        }

        public static void StartSignOutCleanUp(SignOutCleanupRequestMessage msg)
        {
            Debug.Show("WS-FedService(): Sign-out Clean up Msg found");
            // Signs out, then redirects with endResponse false, so no ThreadAbortException is
            // raised and the request finishes normally.
            System.Web.Security.FormsAuthentication.SignOut();

            // Redirect because reply page doesn't have any authentication mechanism
            if (SASetting.SAMLWSReplyUrl.IsNotNullOrEmpty())
                HttpContext.Current.Response.Redirect(SASetting.SAMLWSReplyUrl, false);
            else
                HttpContext.Current.Response.Redirect("~/restart.aspx", false);
        }

        public static void StartSignIn(SignInRequestMessage msg, GenericPrincipal gp)
        {
            Debug.Show("[WS-FedService].[StartSignIn]: Method begin");
            // A new configuration, and with it new token handlers and signing credentials, is
            // built for each sign-in.
            WSFedSecurityTokenServiceConfiguration config = new WSFedSecurityTokenServiceConfiguration(msg.Realm);

            // WSFederationSerializer uses <RequestSecurityToken> to create a request to STS. EP at STS end to process Sign in WS-Federation request.
            System.IdentityModel.SecurityTokenService sts = new WSFedSecurityTokenService(config);
            WSFederationSerializer wfs = new WSFederationSerializer();

            // A WSFederationVersion of "1.2", in any case, selects the WS-Trust February 2005
            // serializers, and any other value selects WS-Trust 1.3. The parameterless serializer
            // above is always replaced.
            if (string.Compare(SASetting.WSFederationVersion, "1.2", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                                wfs = new WSFederationSerializer(sts.SecurityTokenServiceConfiguration.WSTrustFeb2005RequestSerializer,
                                                                        sts.SecurityTokenServiceConfiguration.WSTrustFeb2005ResponseSerializer);
            }
            else
            {
                wfs = new WSFederationSerializer(sts.SecurityTokenServiceConfiguration.WSTrust13RequestSerializer,
                       sts.SecurityTokenServiceConfiguration.WSTrust13ResponseSerializer);
            }

            // Only ThreadAbortException is caught here, and the runtime raises it again after the
            // catch. Other exceptions reach the general catch in Start.
            try
            {

                // ProcessSignInRequest uses RequestSecurityToken request to get GetRequestedToeknResponse, 
                // which uses GetResponse to create <SignInResponse>

                SignInResponseMessage rstr = FederatedPassiveSecurityTokenServiceOperations.ProcessSignInRequest(msg, gp, sts, wfs);

                // Writes the token response into the HTTP response for the browser to carry to the
                // reply address.
                FederatedPassiveSecurityTokenServiceOperations.ProcessSignInResponse(rstr, HttpContext.Current.Response);

            }
            catch (System.Threading.ThreadAbortException tae)
            {
            }
        }

    }
}

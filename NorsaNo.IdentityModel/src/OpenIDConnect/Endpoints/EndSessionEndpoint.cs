/*
 * Ends a user's sign-in session. OnInit checks the realm, then has EndSessionHandler read and
 * validate the query string. On success it clears the forms ticket, the session and the related
 * cookies, then redirects to the post-logout URI. On validation failure it does not sign anyone
 * out; it sets ShowConfirmation, and sets RedirectUri too when the handler still accepts the
 * redirect URI.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.Security;
using NorsaNo.IdentityModel.OpenIDConnect.Handlers;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Endpoints
{
    public class EndSessionEndpoint : EndpointBase
    {
        private readonly OpenIdConnectSection _oIdcService;
        private readonly EndSessionHandler _endSessionHandler;

        /// <summary>
        /// Set to true only on the validation-failure path in OnInit.
        /// </summary>
        public bool ShowConfirmation { get; set; }
        /// <summary>
        /// Filled only when validation fails but the handler still reports the redirect URI as
        /// valid.
        /// </summary>
        public string RedirectUri { get; set; }

        public EndSessionEndpoint()
        {
            _oIdcService = RetrieveOpenIdConnectSection();
            _endSessionHandler = new EndSessionHandler(_oIdcService);
        }

        protected override void OnInit(EventArgs e)
        {
            try
            {
                // A missing section makes this line throw, and the catch answers with
                // server_error.
                if (_oIdcService.Realm == null || !_oIdcService.Realm.Enabled)
                {
                    Debug.Show("[EndSessionEndpoint].[OnInit]: Realm is disabled or not configured.");
                    WriteErrorResponse("invalid_request", "Realm is disabled or not configured", Constants.ErrorStatusCodeMapping["invalid_request"]);
                    return;
                }

                // Parameters come from the query string and must be extracted before
                // ValidateParameters runs, so the handler has values to check.
                _endSessionHandler.ExtractParameters(Request.QueryString);
                _endSessionHandler.ValidateParameters();

                if (_endSessionHandler.IsValid)
                {
                    CleanupSession();
                    // Passing false lets the request continue instead of aborting the thread, so
                    // execution returns here once the redirect is set.
                    Response.Redirect(_endSessionHandler.PostLogoutRedirectUri, false);
                }
                else
                {
                    if (_endSessionHandler.RedirectUriIsValid)
                    {
                        RedirectUri = _endSessionHandler.PostLogoutRedirectUri;
                    }
                    
                    Debug.Show("[EndSessionEndpoint].[OnInit]: Request failed validation. Rendering confirmation page.");
                    ShowConfirmation = true;
                }
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[EndSessionEndpoint].[OnInit]: Exception: {0}.", ex.ToString()));
                WriteErrorResponse("server_error", "Unexpected error", Constants.ErrorStatusCodeMapping["server_error"]);
            }
        }

        /// <summary>
        /// Signs the user out at every layer this code reaches: the forms authentication ticket,
        /// the server session and five cookies.
        /// </summary>
        public void CleanupSession()
        {
            FormsAuthentication.SignOut();

            if (HttpContext.Current.Session != null)
            {
                HttpContext.Current.Session.Clear();
                // Clear empties the session at once, while Abandon ends it when the request
                // finishes.
                HttpContext.Current.Session.Abandon();
                HttpContext.Current.Session.RemoveAll();
            }

            InvalidateCookies(Response.Cookies, Tools.SessionTimeOutCookieName());
            InvalidateCookies(Response.Cookies, NorsaNo.Environment.ApplianceEnvironment.PreAuthCookieName);
            InvalidateCookies(Response.Cookies, NorsaNo.Environment.ApplianceEnvironment.PostAuthCookieName);
            // These two cookie names include the realm number, for example "sa_opathn.NorsaNo"
            // followed by that number.
            InvalidateCookies(Response.Cookies, string.Format("{0}.NorsaNo{1}", "sa_opathn", Tools.GetRealmNumber()));
            InvalidateCookies(Response.Cookies, string.Format("{0}.NorsaNo{1}", "sa_opsess", Tools.GetRealmNumber()));
        }

        /// <summary>
        /// Marks a cookie for deletion by giving it an empty value and an expiry one day in the
        /// past, which the browser treats as expired; only the response cookie collection is
        /// examined.
        /// </summary>
        private void InvalidateCookies(HttpCookieCollection cookies, string cookieName)
        {
            if (cookies[cookieName] != null)
            {
                cookies[cookieName].Value = string.Empty;
                cookies[cookieName].Expires = DateTime.Now.AddDays(-1);
            }
        }
    }
}

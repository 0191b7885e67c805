using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using NorsaNo.IdentityModel.Environment;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Handlers;
using NorsaNo.IdentityModel.OpenIDConnect.Models;
using NorsaNo.IdentityModel.OpenIDConnect.Services;
using MFA.WebControls;

namespace NorsaNo.IdentityModel.OpenIDConnect.Endpoints
{
    /// <summary>
    /// Continues an authorization request for the user signed in by the sign-in page (the
    /// post-authentication cookie): answers with the redirect or the form_post page the handler
    /// produces, or shows an error that must not go back to the client. Without a signed-in user
    /// the browser goes to the sign-in page with the same request, which comes back here after it.
    /// </summary>
    public class AuthorizeEndpoint : EndpointBase
    {
        private readonly OpenIdConnectSection _oIdcService;
        private readonly AuthorizeEndpointHandler _authorizeHandler;

        public AuthorizeEndpoint()
        {
            _oIdcService = RetrieveOpenIdConnectSection();
            _authorizeHandler = new AuthorizeEndpointHandler(_oIdcService);
        }

        protected override void OnInit(EventArgs e)
        {
            try
            {
                if (_oIdcService.Realm == null || !_oIdcService.Realm.Enabled)
                {
                    Debug.Show("[AuthorizeEndpoint].[OnInit]: Realm is disabled or not configured.");
                    WriteErrorResponse("invalid_request", "Realm is disabled or not configured", Constants.ErrorStatusCodeMapping["invalid_request"]);
                    return;
                }

                var requestParams = Request.HttpMethod == "POST" ? Request.Form : Request.QueryString;
                var userId = WebEnvironment.LoginUserIDFromPostAuthCookie;
                if (userId == "EMPTY" || userId == "Empty")
                {
                    var query = HttpUtility.ParseQueryString(string.Empty);
                    query.Add(requestParams);
                    Response.Redirect("NorsaNo.aspx?" + query, false);
                    return;
                }

                _authorizeHandler.ExtractParameters(requestParams);
                _authorizeHandler.ValidateParameters();
                _authorizeHandler.User = new ContextUser(userId, true, false);

                if (!_authorizeHandler.IsValid && _authorizeHandler.ErrorType == AuthErrorType.Unsafe)
                {
                    Debug.Show(string.Format("[AuthorizeEndpoint].[OnInit]: Request refused without redirect: {0}", _authorizeHandler.ErrorDescription));
                    // 400 even for unauthorized_client: forms authentication would turn a 401 into a
                    // redirect to the sign-in page.
                    Response.StatusCode = 400;
                    Response.Write(string.Format("<html><body><h1>{0}</h1><p>{1}</p></body></html>", HttpUtility.HtmlEncode(_authorizeHandler.Error), HttpUtility.HtmlEncode(_authorizeHandler.ErrorDescription)));
                    return;
                }

                if (_authorizeHandler.IsValid && _oIdcService.Realm.StoreConsent)
                {
                    StoreConsent();
                }

                var content = _authorizeHandler.ProduceResponseContent();
                if (_authorizeHandler.ResponseMode == Constants.ResponseModes.FormPost)
                {
                    Response.Write(content);
                }
                else
                {
                    Response.Redirect(content, false);
                }
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[AuthorizeEndpoint].[OnInit]: Exception: {0}", ex.ToString()));
                WriteErrorResponse("server_error", "Unexpected error", Constants.ErrorStatusCodeMapping["server_error"]);
            }
        }

        /// <summary>
        /// The signed-in user's request counts as the consent to it: it is kept in the user's
        /// profile in place of the client's earlier one, with the ids of the tokens issued here,
        /// for the token, introspection and revocation endpoints to check.
        /// </summary>
        private void StoreConsent()
        {
            var consentService = new ConsentService();
            var user = _authorizeHandler.User;
            var clientId = _authorizeHandler.Client.Id;
            var consents = consentService.RetrieveConsentsFromProfile(_oIdcService.Realm.ConsentProperty, user.UserID, user) ?? new List<Consent>();
            consents.RemoveAll(c => c.id == clientId);
            consents.Add(new Consent
            {
                id = clientId,
                scps = _authorizeHandler.Scopes.Select(s => s.Id).ToList(),
                atid = _authorizeHandler.CreateAccessToken ? _authorizeHandler.AccessTokenId : null,
                idtid = _authorizeHandler.CreateIdToken ? _authorizeHandler.IdTokenId : null
            });
            consentService.SaveConsentsToProfile(consents, _oIdcService.Realm.ConsentProperty, user);
        }
    }
}

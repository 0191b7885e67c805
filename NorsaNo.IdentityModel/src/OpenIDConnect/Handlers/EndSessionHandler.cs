/*
 * Handles an end-session (logout) request. ExtractParameters reads post_logout_redirect_uri,
 * id_token_hint and state from the query string, and ValidateParameters checks them. The caller
 * then reads IsValid, RedirectUriIsValid, Error and the stored values, because
 * ProduceResponseContent produces no body. Validation needs the id token hint to pass
 * JwtValidator, the redirect URI to be registered for the token's client, and the token's subject
 * to match the signed-in user of HttpContext.Current, so it must run inside a web request.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Claims;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Validators;
using System.Web;
using NorsaNo.IdentityModel.OpenIDConnect.Models;
using MFA;

namespace NorsaNo.IdentityModel.OpenIDConnect.Handlers
{
    internal class EndSessionHandler : IEndpointHandler
    {
        /// <summary>
        /// Configuration handed to JwtValidator, which returns the client whose RedirectUris are
        /// checked.
        /// </summary>
        private readonly OpenIdConnectSection _oIdcService;

        internal string PostLogoutRedirectUri { get; set; }
        internal string IdTokenHint { get; set; }
        internal string State { get; set; }
        internal bool IsValid { get; set; }
        /// <summary>
        /// Set true as soon as the redirect URI matches the client, before the subject checks, so
        /// it can be true while IsValid is false.
        /// </summary>
        internal bool RedirectUriIsValid { get; set; }
        internal string Error { get; set; }

        internal EndSessionHandler(OpenIdConnectSection settings)
        {
            _oIdcService = settings;
            // Error starts empty rather than null, so callers can read it after a successful
            // validation.
            Error = string.Empty;
        }

        /// <summary>
        /// Extracts parameters from a HTTP GET requestParams
        /// </summary>
        public void ExtractParameters(NameValueCollection requestParams)
        {
            PostLogoutRedirectUri = requestParams.Get("post_logout_redirect_uri");
            IdTokenHint = requestParams.Get("id_token_hint");
            State = requestParams.Get("state");
        }

        /// <summary>
        /// Form-and-header input is rejected with NotSupportedException; this handler takes its
        /// parameters through the query-string overload.
        /// </summary>
        public void ExtractParameters(NameValueCollection formBody, NameValueCollection headers)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Validates end session parameters and ensures the post logout redirect uri is a valid client redirect uri
        /// </summary>
        public void ValidateParameters()
        {
            // A missing or blank hint fails at once with invalid_request, before any token
            // parsing.
            if (string.IsNullOrWhiteSpace(IdTokenHint))
            {
                IsValid = false;
                Error = "invalid_request";
            }
            else
            {
                var validator = new JwtValidator();
                var result = validator.ValidateIdToken(_oIdcService, IdTokenHint, false, "");
                if (result.IsError)
                {
                    Debug.Show("[EndSessionHandler].[ValidateParameters]: id_token validation failed.");
                    IsValid = false;
                    Error = result.Error;
                }
                else if (!result.Client.RedirectUris.AllKeys.Contains(PostLogoutRedirectUri, StringComparer.InvariantCultureIgnoreCase))
                {
                    // The redirect URI must equal one of the keys of the client's RedirectUris,
                    // ignoring case.
                    Debug.Show(string.Format("[EndSessionHandler].[ValidateParameters]: Redirect URI '{0}' is not valid for client", PostLogoutRedirectUri));
                    IsValid = false;
                    Error = "unauthorized_client";
                }
                else
                {
                    RedirectUriIsValid = true;
                    // Only the first sub claim is used. It must be non-blank and must equal the
                    // current user's Identity.Name, ignoring case, so logout goes ahead only for
                    // the user the token names.
                    var subClaim = result.Claims.FirstOrDefault(c => c.Type == "sub");
                    if (subClaim == null || string.IsNullOrWhiteSpace(subClaim.Value))
                    {
                        Debug.Show("[EndSessionHandler].[ValidateParameters]: Subject claim was not found or is empty");
                        IsValid = false;
                        Error = "invalid_request";
                    }
                    else if (System.Web.HttpContext.Current.User == null ||
                        string.IsNullOrWhiteSpace(System.Web.HttpContext.Current.User.Identity.Name))
                    {
                        Debug.Show("[EndSessionHandler].[ValidateParameters]: Current context user is empty");
                        IsValid = false;
                        Error = "invalid_request";
                    }
                    else if (!string.Equals(subClaim.Value, System.Web.HttpContext.Current.User.Identity.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Debug.Show("[EndSessionHandler].[ValidateParameters]: Current context user does not match subject of id_token.");
                        IsValid = false;
                        Error = "invalid_request";
                    }
                    else
                        IsValid = true;
                }
            }
        }

        public string ProduceResponseContent()
        {
            // Returns no content; the results are carried by the handler's properties.
            return string.Empty;
        }
    }
}

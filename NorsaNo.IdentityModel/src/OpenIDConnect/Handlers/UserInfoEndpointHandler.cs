/*
 * Carries one userinfo request through three steps that share state in the properties. The page
 * calls ExtractParameters with the form body and headers. ValidateParameters then sets IsValid,
 * Error, ErrorDescription, ValidatedJwt and User. ProduceResponseContent reads those values, so it
 * must run after validation. When validation fails, it writes an error object instead of claims.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Models;
using NorsaNo.IdentityModel.OpenIDConnect.Services;
using NorsaNo.IdentityModel.OpenIDConnect.Validators;
using MFA.WebControls;

namespace NorsaNo.IdentityModel.OpenIDConnect.Handlers
{
    /// <summary>
    /// Answers the claims of the subject of a bearer access token for the token's scopes. Every
    /// failure is invalid_token.
    /// </summary>
    internal class UserInfoEndpointHandler : IEndpointHandler
    {
        /// <summary>
        /// The realm settings: the validator checks the token against them, and the configured
        /// claims and realm shape the answer.
        /// </summary>
        private readonly OpenIdConnectSection _oIdcService;

        internal string AccessToken { get; set; }
        internal bool IsValid { get; set; }
        internal string Error { get; set; }
        internal string ErrorDescription { get; set; }
        /// <summary>
        /// Set only when the validator did not throw. ProduceResponseContent reads its claims only
        /// when IsValid is true.
        /// </summary>
        internal JwtValidated ValidatedJwt { get; set; }
        internal ContextUser User { get; set; }

        internal UserInfoEndpointHandler(OpenIdConnectSection settings)
        {
            _oIdcService = settings;
            Error = string.Empty;
            ErrorDescription = string.Empty;
        }

        /// <summary>
        /// The token comes from the "Authorization: Bearer" header, else from the form field
        /// access_token.
        /// </summary>
        public void ExtractParameters(NameValueCollection formBody, NameValueCollection headers)
        {
            // The prefix match ignores case, so "bearer abc " gives the token "abc". Any other
            // header, such as Basic, falls back to the form field. Get returns null when that
            // field is absent, which validation treats as a missing token.
            var authorization = headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                AccessToken = authorization.Substring("Bearer ".Length).Trim();
            else
                AccessToken = formBody.Get("access_token");
        }

        public void ValidateParameters()
        {
            // Starts from failure, so each early return leaves IsValid false and Error
            // invalid_token. Only the last lines mark success.
            IsValid = false;
            Error = Constants.Errors.InvalidToken;

            if (string.IsNullOrWhiteSpace(AccessToken))
            {
                ErrorDescription = "Missing access token.";
                return;
            }

            try
            {
                // An exception here comes from a token that cannot be read. Only its message is
                // logged, and the client gets the generic description.
                ValidatedJwt = new JwtValidator().ValidateAccessToken(_oIdcService, AccessToken, "");
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[UserInfoEndpointHandler].[ValidateParameters]: Unreadable access token: {0}", ex.Message));
                ErrorDescription = "Invalid access token.";
                return;
            }

            // An error result and a token without a subject end the same way. The subject value
            // becomes the user whose claims are answered.
            var subClaim = ValidatedJwt.IsError ? null : ValidatedJwt.Claims.FirstOrDefault(c => c.Type == Constants.ClaimTypes.Subject);
            if (subClaim == null || string.IsNullOrWhiteSpace(subClaim.Value))
            {
                Debug.Show("[UserInfoEndpointHandler].[ValidateParameters]: Invalid access token or one without a subject.");
                ErrorDescription = "Invalid access token.";
                return;
            }

            User = new ContextUser(subClaim.Value, true, false);
            IsValid = true;
            // Clears the error set at the start so that a valid result carries none.
            Error = string.Empty;
        }

        /// <summary>
        /// The subject's claims for the token's scopes as a JSON object; a claim with several
        /// values is an array. The sign-in claims (idp, auth_time, amr) stay in the tokens.
        /// </summary>
        public string ProduceResponseContent()
        {
            // For example, a missing token gives
            // {"error":"invalid_token","error_description":"Missing access token."}.
            if (!IsValid)
                return JsonConvert.SerializeObject(new Dictionary<string, string> { { "error", Error }, { "error_description", ErrorDescription } }, Formatting.None);

            var scopes = ValidatedJwt.Claims.Where(c => c.Type == Constants.ClaimTypes.Scope).Select(c => c.Value).ToList();
            // Builds the principal for the subject with no roles, limited to the configured claims
            // and the token's scopes.
            var principal = ClaimsService.CreatePrincipal(User, new string[0], Constants.RealmConfig.RealmName, _oIdcService.Claims.OfType<ClaimElement>(), scopes, _oIdcService);
            // Claims are grouped by type. Two "email" claims become ["a","b"], while a single one
            // stays a plain string.
            var response = principal.Claims
                .Where(c => c.Type != Constants.ClaimTypes.IdentityProvider && c.Type != Constants.ClaimTypes.AuthenticationTime && c.Type != Constants.ClaimTypes.AuthenticationMethod)
                .GroupBy(c => c.Type)
                .ToDictionary(g => g.Key, g => g.Count() == 1 ? (object)g.First().Value : g.Select(c => c.Value).ToArray());
            return JsonConvert.SerializeObject(response, Formatting.None);
        }
    }
}

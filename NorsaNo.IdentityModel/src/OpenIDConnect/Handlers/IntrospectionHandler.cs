/*
 * Implements token introspection for authenticated clients. ExtractParameters reads the token and
 * the client credentials, from a Basic Authorization header when one is present and otherwise from
 * the client_id and client_secret form fields. ValidateParameters then authenticates the client,
 * checks that it may introspect, classifies the token by its shape, and validates it as a JWT
 * access token or an encrypted refresh token. The outcome is stored in IsValid, ValidatedJwt,
 * RefreshToken and Scopes. ProduceResponseContent turns that state into a flat JSON object, so it
 * must run after ValidateParameters. When the realm stores consent, a token stays active only
 * while a stored consent in the user's profile still carries its id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Web;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Extensions;
using NorsaNo.IdentityModel.OpenIDConnect.Models;
using NorsaNo.IdentityModel.OpenIDConnect.Services;
using NorsaNo.IdentityModel.OpenIDConnect.Validators;
using MFA;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using MFA.WebControls;

namespace NorsaNo.IdentityModel.OpenIDConnect.Handlers
{
    internal class IntrospectionHandler : IEndpointHandler
    {
        /// <summary>
        /// Realm and client configuration shared by client authentication, JWT validation, the
        /// consent lookups and the issuer in refresh-token responses.
        /// </summary>
        private readonly OpenIdConnectSection _oIdcService;

        internal string Token { get; set; }
        internal string TokenTypeHint { get; set; }
        /// <summary>
        /// Set only when the token is classed as a refresh token; ProduceResponseContent checks
        /// ValidatedJwt first and then this.
        /// </summary>
        internal RefreshToken RefreshToken { get; set; }

        internal string ClientID { get; set; }
        internal string ClientSecret { get; set; }

        internal bool IsValid { get; set; }
        internal string Error { get; set; }
        internal string ErrorDescription { get; set; }
        internal JwtValidated ValidatedJwt { get; set; }

        internal ClientElement Client { get; set; }
        /// <summary>
        /// Filled from the access token's scope claims or from the refresh token's list; only the
        /// JWT branch of ProduceResponseContent writes it out.
        /// </summary>
        internal List<string> Scopes { get; set; }

        /// <summary>
        /// Initializes a new instance of handler
        /// </summary>
        internal IntrospectionHandler(OpenIdConnectSection settings)
        {
            _oIdcService = settings;
            // Error fields start empty rather than null.
            Error = string.Empty;
            ErrorDescription = string.Empty;
        }

        public void ExtractParameters(NameValueCollection requestParams)
        {
            // Query-string input is rejected; introspection reads a form body and headers.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Extracts parameters from a formBody NameValueCollection
        /// </summary>
        public void ExtractParameters(NameValueCollection formBody, NameValueCollection headers)
        {
            Token = formBody.Get("token");
            // The hint the client sends is stored here, but ValidateParameters overwrites it based
            // on the token's shape.
            TokenTypeHint = formBody.Get("token_type_hint");

            // When an Authorization header is present it takes priority, and the form's client_id
            // and client_secret are not read, even if the header cannot be decoded.
            if (headers["Authorization"] != null)
            {
                Debug.Show("[IntrospectionHandler].[ExtractParameters]: Attempting to extract client data via header param.");
                var auth = headers["Authorization"];
                try
                {
                    // Removes "Basic ", base64-decodes the rest and splits at the first colon, so
                    // "app:se:cret" gives the ID "app" and the secret "se:cret". With no colon,
                    // IndexOf returns -1 and Substring throws, which the catch absorbs and which
                    // leaves ClientID null.
                    var credBytes = Convert.FromBase64String(auth.Replace("Basic ", ""));
                    var userPass = Encoding.UTF8.GetString(credBytes);
                    // Both parts pass through SanitizeUserInput before they reach the client
                    // lookup.
                    ClientID = MFA.Utilities.Tools.SanitizeUserInput(userPass.Substring(0, userPass.IndexOf(':')));
                    ClientSecret = MFA.Utilities.Tools.SanitizeUserInput(userPass.Substring(userPass.IndexOf(':') + 1));
                }
                catch (Exception ex)
                {
                    // A header that is not Basic with "id:secret" leaves the client unknown.
                    Debug.Show(string.Format("[IntrospectionHandler].[ExtractParameters]: Unreadable Basic credentials: {0}", ex.Message));
                }
            }
            else
            {
                Debug.Show("[IntrospectionHandler].[ExtractParameters]: Attempting to extract client data via form params.");
                ClientID = MFA.Utilities.Tools.SanitizeUserInput(formBody["client_id"]);
                ClientSecret = MFA.Utilities.Tools.SanitizeUserInput(formBody["client_secret"]);
            }
        }

        /// <summary>
        /// Validates the token and sets response error if token is not valid
        /// </summary>
        public void ValidateParameters()
        {
            // The checks run in a fixed order and the first failure sets Error and
            // ErrorDescription; a null or empty ID or secret fails before any client lookup.
            if (string.IsNullOrEmpty(ClientID))
            {
                Debug.Show("[IntrospectionHandler].[ValidateParameters]: Client ID is not present.");
                IsValid = false;
                Error = "invalid_request";
                ErrorDescription = "Missing Client ID.";
            }
            else if (string.IsNullOrEmpty(ClientSecret))
            {
                Debug.Show("[IntrospectionHandler].[ValidateParameters]: Client secret not present.");
                IsValid = false;
                Error = "invalid_request";
                ErrorDescription = "Missing Client secret.";
            }
            else
            {
                Debug.Show("[IntrospectionHandler].[ValidateParameters]: Attempting to authenticate client.");
                // A null result from ValidateClient is treated as failed authentication and
                // answered with access_denied.
                Client = _oIdcService.Clients.OfType<ClientElement>().ValidateClient(ClientID, ClientSecret);
                if (Client == null)
                {
                    Debug.Show("[IntrospectionHandler].[ValidateParameters]: Client authentication failed.");
                    IsValid = false;
                    Error = "access_denied";
                    ErrorDescription = "Request is unauthorized.";
                }
                else if (!Client.Introspection)
                {
                    // An authenticated client also needs its Introspection flag set.
                    Debug.Show("[IntrospectionHandler].[ValidateParameters]: Client unable to perform introspection.");
                    IsValid = false;
                    Error = "unauthorized_client";
                    ErrorDescription = "Request is unauthorized.";
                }
                else if (string.IsNullOrWhiteSpace(Token))
                {
                    Debug.Show("[IntrospectionHandler].[ValidateParameters]: Missing token parameter.");
                    IsValid = false;
                    Error = "invalid_request";
                    ErrorDescription = "Request is missing 'token'.";
                }
                else
                {
                    // The type is derived from the token, not taken from the client. A token made
                    // of two or three dot-separated segments of base64url-style characters, such
                    // as aaa.bbb.ccc, goes to JWT validation. Anything else, such as a single
                    // string with no dots, is tried as a refresh token.
                    TokenTypeHint = Regex.IsMatch(Token, @"^[A-Za-z0-9-_=]+\.[A-Za-z0-9-_=]+\.?[A-Za-z0-9-_.+/=]*$") ? "access_token" : "refresh_token";

                    switch (TokenTypeHint)
                    {
                        case "access_token":
                            ValidateJwt();
                            break;
                        case "refresh_token":
                            ValidateRefreshToken();
                            break;
                        default:
                            Debug.Show("[IntrospectionHandler].[ValidateParameters]: Unknown token type.");
                            IsValid = false;
                            Error = "invalid_request";
                            ErrorDescription = "Unknown token type.";
                            break;
                    }
                }
            }
        }

        public string ProduceResponseContent()
        {
            // All values are strings, so "active" is serialized as the JSON string "true" or
            // "false", not as a boolean.
            var response = new Dictionary<string, string>();

            // Any failed validation reports only active false, without the error fields.
            if (!IsValid)
                response.Add("active", "false");
            else
            {
                response.Add("active", "true");

                // The JWT branch copies the first non-blank claim of each listed type; a claim
                // that is missing or blank is left out of the response.
                if (ValidatedJwt != null)
                {
                    var client = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "client_id");
                    if (client != null && !string.IsNullOrWhiteSpace(client.Value))
                    {
                        response.Add("client_id", client.Value);
                        client = null;
                    }
                    var username = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "sub");
                    if (username != null && !string.IsNullOrWhiteSpace(username.Value))
                    {
                        response.Add("username", username.Value);
                        username = null;
                    }
                    var aud = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "aud");
                    if (aud != null && !string.IsNullOrWhiteSpace(aud.Value))
                    {
                        response.Add("aud", aud.Value);
                        aud = null;
                    }
                    var iss = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "iss");
                    if (iss != null && !string.IsNullOrWhiteSpace(iss.Value))
                    {
                        response.Add("iss", iss.Value);
                        iss = null;
                    }
                    var exp = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "exp");
                    if (exp != null && !string.IsNullOrWhiteSpace(exp.Value))
                    {
                        response.Add("exp", exp.Value);
                        exp = null;
                    }
                    // The auth_time claim is reported under the key iat.
                    var iat = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "auth_time");
                    if (iat != null && !string.IsNullOrWhiteSpace(iat.Value))
                    {
                        response.Add("iat", iat.Value);
                        iat = null;
                    }

                    // ValidateJwt filled Scopes from every scope claim, and they are joined with
                    // spaces, so ["openid", "profile"] gives "openid profile".
                    if (Scopes != null && Scopes.Count > 0)
                    {
                        response.Add("scope", string.Join(" ", Scopes));
                    }
                }
                else if (RefreshToken != null)
                {
                    // In the refresh-token branch, RefreshToken.id fills both client_id and aud,
                    // the issuer comes from the realm configuration, and exp is converted with
                    // ToEpoch.
                    response.Add("client_id", RefreshToken.id);
                    // Stored scopes are comma-separated, so "openid,profile" becomes "openid
                    // profile".
                    response.Add("scope", RefreshToken.scps.Replace(',', ' '));
                    response.Add("username", RefreshToken.sub);
                    response.Add("aud", RefreshToken.id);
                    response.Add("iss", _oIdcService.Realm.Issuer);
                    response.Add("exp", RefreshToken.exp.ToEpoch().ToString());
                }
                else
                {
                    response.Add("active", "false");
                }
            }
            // Serialized as a single-line JSON object.
            return JsonConvert.SerializeObject(response, Formatting.None);
        }

        private void ValidateJwt()
        {
            var validator = new JwtValidator();
            // The validator's result is stored even when it is an error, so ValidatedJwt is
            // non-null after this call.
            ValidatedJwt = validator.ValidateAccessToken(_oIdcService, Token, "");

            if (ValidatedJwt.IsError)
            {
                Debug.Show("[IntrospectionHandler].[ValidateJwt]: access_token JWT validation failed.");
                IsValid = false;
                Error = ValidatedJwt.Error;
                ErrorDescription = "Invalid access_token";
            }
            else
            {
                // A jti claim is required because consent is looked up by this access token id.
                var jtiClaim = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "jti");
                if (jtiClaim == null || string.IsNullOrWhiteSpace(jtiClaim.Value))
                {
                    Debug.Show("[IntrospectionHandler].[ValidateJwt]: access_token is missing jti claim.");
                    IsValid = false;
                    Error = "invalid_token";
                    ErrorDescription = "Invalid access_token";
                }
                else
                {
                    // Collects every scope claim, since a token can carry several.
                    Scopes = ValidatedJwt.Claims.Where(c => c.Type == "scope").Select(c => c.Value).ToList();

                    var subClaim = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "sub");

                    // Without a non-blank sub claim the consent check is skipped and the token is
                    // reported active.
                    if (subClaim != null && !string.IsNullOrWhiteSpace(subClaim.Value))
                    {
                        ContextUser ctxUser = new ContextUser();
                        ctxUser.GetUser(subClaim.Value, true, false);

                        // A revoked consent sets IsValid false without setting Error, because the
                        // response shows only active false.
                        if (!StillHasConsentByAccessTokenId(jtiClaim.Value, ctxUser))
                        {
                            Debug.Show("[IntrospectionHandler].[ValidateJwt]: Consent has been revoked.");
                            IsValid = false;
                            return;
                        }
                    }
                    
                    IsValid = true;
                }
            }
        }

        private void ValidateRefreshToken()
        {
            // A null result from DecryptRefreshToken is reported as invalid_token.
            RefreshToken = RefreshToken.DecryptRefreshToken(Token);
            if (RefreshToken == null)
            {
                Debug.Show("[IntrospectionHandler].[ValidateRefreshToken]: Refresh Token failed decryption.");
                IsValid = false;
                Error = "invalid_token";
                ErrorDescription = "Invalid token.";
            }
            else if (DateTime.UtcNow > RefreshToken.exp)
            {
                // An expired token is inactive; Error stays empty because the response shows only
                // active false.
                Debug.Show("[IntrospectionHandler].[ValidateRefreshToken]: Refresh token is expired.");
                IsValid = false;
            }
            else
            {
                ContextUser ctxUser = new ContextUser(RefreshToken.sub, true, false);
                // RefreshToken.scps is parsed with a comma as the separator.
                Scopes = ScopeValidator.ParseScopes(RefreshToken.scps, ',');

                // The consent lookup by refresh token id runs only when chk is 1; otherwise any
                // decryptable, unexpired token is active.
                if (RefreshToken.chk == 1)
                {
                    if (!StillHasConsentByRefreshTokenId(RefreshToken.rid, ctxUser))
                    {
                        Debug.Show("[IntrospectionHandler].[ValidateRefreshToken]: Consent has been revoked.");
                        IsValid = false;
                        return;
                    }
                }
                IsValid = true;
            }
        }

        /// <summary>
        /// True when consent storage is off, or a stored consent carries this refresh token id.
        /// </summary>
        private bool StillHasConsentByRefreshTokenId(string refreshTokenId, ContextUser ctxUser)
        {
            // Starts false, so a null user, a null consent list or no matching entry all mean no
            // consent.
            var hasConsent = false;

            // With consent storage off there is nothing to look up, and consent is assumed.
            if (_oIdcService.Realm.StoreConsent)
            {
                if (ctxUser != null)
                {
                    var consentService = new ConsentService();
                    // Consents are read from the profile property named by the realm's
                    // ConsentProperty, keyed by the user's UserID.
                    var storedConsents = consentService.RetrieveConsentsFromProfile(_oIdcService.Realm.ConsentProperty, ctxUser.UserID, ctxUser);

                    if (storedConsents != null)
                    {
                        // Scans the whole list; one consent whose rtid equals the refresh token id
                        // is enough.
                        foreach (var consent in storedConsents)
                        {
                            if (consent.rtid == refreshTokenId)
                            {
                                hasConsent = true;
                            }
                        }
                    }
                }
            }
            else
            {
                hasConsent = true;
            }

            return hasConsent;
        }

        /// <summary>
        /// Follows the same rules as StillHasConsentByRefreshTokenId, but matches each consent's
        /// atid against the access token's jti instead of rtid.
        /// </summary>
        private bool StillHasConsentByAccessTokenId(string accessTokenId, ContextUser ctxUser)
        {
            var hasConsent = false;

            if (_oIdcService.Realm.StoreConsent)
            {
                if (ctxUser != null)
                {
                    var consentService = new ConsentService();
                    var storedConsents = consentService.RetrieveConsentsFromProfile(_oIdcService.Realm.ConsentProperty, ctxUser.UserID, ctxUser);

                    if (storedConsents != null)
                    {
                        foreach (var consent in storedConsents)
                        {
                            if (consent.atid == accessTokenId)
                            {
                                hasConsent = true;
                            }
                        }
                    }
                }
            }
            else
            {
                hasConsent = true;
            }

            return hasConsent;
        }
    }
}

/*
 * Handles an OAuth 2.0 / OpenID Connect authorization request in three steps that the caller runs
 * in order. ExtractParameters copies the sanitized request values into properties.
 * ValidateParameters checks those values against the configured client, redirect URIs and scopes,
 * and records either an error or the flags that say which tokens to issue. ProduceResponseContent
 * turns that state into a redirect URL or an auto-submitting HTML form. The properties are the
 * only state the steps share, and User has to be assigned by the caller before a valid request
 * reaches ProduceResponseContent, because token creation and the authentication-time cookie both
 * read it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Security;

using MFA.Utilities;
using MFA.WebControls;
using NorsaNo.Environment;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Extensions;
using NorsaNo.IdentityModel.OpenIDConnect.Services;
using NorsaNo.IdentityModel.OpenIDConnect.Validators;

namespace NorsaNo.IdentityModel.OpenIDConnect.Handlers
{
    /// <summary>
    /// Holds one request's parameters, validation outcome and issuance flags in its properties;
    /// nothing here resets them between calls.
    /// </summary>
    internal class AuthorizeEndpointHandler : IEndpointHandler
    {
        //Read from configuration
        private readonly OpenIdConnectSection _oIdcService;

        //query string parameters
        internal string AcrValues { get; set; }
        /// <summary>
        /// Looked up from the configured clients by ClientID during validation; stays null when
        /// client_id is empty, and is also null when the lookup finds no client.
        /// </summary>
        internal ClientElement Client { get; set; }
        internal string ClientID { get; set; }
        /// <summary>
        /// Never assigned in this class. The caller must set it before ProduceResponseContent on a
        /// valid request, because claims, the authorization code and the cookie ticket all read
        /// User.UserID.
        /// </summary>
        internal ContextUser User { get; set; }
        internal string Display { get; set; }
        internal string Error { get; set; }
        /// <summary>
        /// Only some failures fill this in; the others leave it null, and the form_post output then
        /// simply omits the field.
        /// </summary>
        internal string ErrorDescription { get; set; }
        internal Models.AuthErrorType ErrorType { get; set; }
        /// <summary>
        /// Derived from ResponseType through Constants.ResponseTypeFlowMapping; it picks the
        /// allowed response modes and the client flag that must be enabled.
        /// </summary>
        internal Flows Flow { get; set; }
        internal bool IsOpenIdFlow { get; set; }
        /// <summary>
        /// Starts false and becomes true only at the very end of a fully successful validation, so
        /// ProduceResponseContent takes the error path for any request that failed or was never
        /// validated.
        /// </summary>
        internal bool IsValid { get; set; }
        internal string LoginHint { get; set; }
        internal string MaxAgeString { get; set; }
        /// <summary>
        /// Stays 0 when max_age is absent, and GetCookieAuthenticationTime treats that exactly like
        /// max_age=0: the cookie's time is used without an expiry check.
        /// </summary>
        internal int MaxAgeInt { get; set; }
        internal string Nonce { get; set; }
        internal string Prompt { get; set; }
        /// <summary>
        /// Assigned only after the raw value parses as an absolute URI and passes the scheme check;
        /// failures before that point leave it null.
        /// </summary>
        internal Uri RedirectUri { get; set; }
        /// <summary>
        /// The exact string the client sent; this, not the normalized form, is what goes into the
        /// authorization code.
        /// </summary>
        internal string RedirectUriRaw { get; set; }
        internal string ResponseMode { get; set; }
        internal string ResponseType { get; set; }
        internal string ScopesRaw { get; set; }
        /// <summary>
        /// Set only when every requested scope is known to the realm; ProduceResponseContent reads
        /// it, so it must be non-null on the valid path.
        /// </summary>
        internal List<ScopeElement> Scopes { get; set; }
        /// <summary>
        /// Set as a side effect of building session_state; it holds the value that was hashed into
        /// that string.
        /// </summary>
        internal string SessionCookieValue { get; set; }
        internal string State { get; set; }
        internal string UiLocales { get; set; }
        internal bool CreateAuthCode { get; set; }
        internal bool CreateAccessToken { get; set; }
        internal bool CreateIdToken { get; set; }
        /// <summary>
        /// Both IDs are fresh GUIDs in "N" format (32 hex digits, no hyphens), created on each
        /// successful validation.
        /// </summary>
        internal string IdTokenId { get; set; }
        internal string AccessTokenId { get; set; }

        internal AuthorizeEndpointHandler(OpenIdConnectSection settings)
        {
            _oIdcService = settings;
        }

        /// <summary>
        /// Performs no validation, so ValidateParameters has to run next. If a parameter appears
        /// more than once, NameValueCollection.Get returns its values joined by commas, and that
        /// joined string is what gets sanitized and stored.
        /// </summary>
        public void ExtractParameters(NameValueCollection requestParams)
        {
            ClientID = requestParams.Get("client_id").SanitizeUserInput();
            RedirectUriRaw = requestParams.Get("redirect_uri").SanitizeUserInput();
            State = requestParams.Get("state").SanitizeUserInput();
            ResponseType = requestParams.Get("response_type").SanitizeUserInput();
            ResponseMode = requestParams.Get("response_mode").SanitizeUserInput();
            ScopesRaw = requestParams.Get("scope").SanitizeUserInput();
            Nonce = requestParams.Get("nonce").SanitizeUserInput();
            AcrValues = requestParams.Get("acr_values").SanitizeUserInput();
            MaxAgeString = requestParams.Get("max_age").SanitizeUserInput();
            Prompt = requestParams.Get("prompt").SanitizeUserInput();
            UiLocales = requestParams.Get("ui_locales").SanitizeUserInput();
            Display = requestParams.Get("display").SanitizeUserInput();
            LoginHint = requestParams.Get("login_hint").SanitizeUserInput();
            Debug.Show("[AuthorizeEndpointHandler].[ExtractParameters]: Parameters extracted.");
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins, either through an early return
        /// or through the else-if chains; each failure sets IsValid, Error and usually ErrorType.
        /// Client and redirect URI are checked before anything else, and only a request that passes
        /// every check gets IsValid true, the token flags and new token IDs.
        /// </summary>
        public void ValidateParameters()
        {
            //If any required params are empty, its an invalid request. No client_id or redirect_uri as a required parameter = we cannot redirect (open redirect security risk)
            if (string.IsNullOrWhiteSpace(ClientID))
            {
                Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Client ID is empty.");
                IsValid = false;
                Error = "invalid_request";
                ErrorDescription = "'client_id' is missing.";
                //unsafe error puts us into the 'don't redirect' category
                ErrorType = Models.AuthErrorType.Unsafe;
            }
            else
            {
                // A client_id with no configured client gives a null Client, which the next check
                // reports as 'client_id' is invalid, the same way a disabled client is reported.
                Client = _oIdcService.Clients[ClientID];
                //cannot find the client or it's disabled
                if ((Client == null) || (!Client.Enabled))
                {
                    Debug.Show(string.Format("[AuthorizeEndpointHandler].[ValidateParameters]: Client is null or disabled for client_id = {0}.", ClientID));
                    IsValid = false;
                    Error = "invalid_request";
                    ErrorDescription = "'client_id' is invalid.";
                    ErrorType = Models.AuthErrorType.Unsafe;
                }
                else if (string.IsNullOrWhiteSpace(RedirectUriRaw))
                {
                    Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Redirect URI is empty.");
                    IsValid = false;
                    Error = "invalid_request";
                    ErrorDescription = "'redirect_uri' is missing.";
                    ErrorType = Models.AuthErrorType.Unsafe;
                }
                else
                {
                    //https://tools.ietf.org/html/rfc6749#section-3.1.2.1 says that if the request fails client authentication or is invalid due to lack of a client id etc.
                    //the server SHOULD inform the resource owner of the error.
                    //https://tools.ietf.org/html/rfc6749#section-3.1.2.3 says that validation of the redirect_uri is left up to the admin
                    Uri parsedUri;
                    string normalizedUri;
                    // Only absolute URIs are accepted; a relative value such as "/cb" fails
                    // TryCreate and is rejected as invalid.
                    if (Uri.TryCreate(RedirectUriRaw, UriKind.Absolute, out parsedUri))
                    {
                        if ((parsedUri.Scheme == Uri.UriSchemeHttp) && (!parsedUri.IsLoopback))
                        {
                            Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Redirect URI is not SSL.");
                            IsValid = false;
                            Error = "invalid_request";
                            ErrorDescription = string.Format("Redirect URI is not SSL: {0}", parsedUri.AbsoluteUri);
                            ErrorType = Models.AuthErrorType.Unsafe;
                            return;
                        }
                    }
                    else
                    {
                        Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Redirect URI is not a valid URI format.");
                        IsValid = false;
                        Error = "invalid_request";
                        ErrorDescription = "'redirect_uri' is invalid.";
                        ErrorType = Models.AuthErrorType.Unsafe;
                        return;
                    }

                    RedirectUri = parsedUri;

                    normalizedUri = (RedirectUri.Query.Length > 0) ? RedirectUri.AbsoluteUri.Replace(RedirectUri.Query, string.Empty) : RedirectUri.AbsoluteUri;
                    normalizedUri = normalizedUri.TrimEnd('/').ToLower();
                    // Registered URIs are only trimmed and lowercased, not stripped of queries, so
                    // a registered entry that contains a query string never matches a normalized
                    // request URI.
                    if (!Client.RedirectUris.AllKeys.Select(x => x.TrimEnd('/').ToLower()).Contains(normalizedUri))
                    {
                        Debug.Show(string.Format("[AuthorizeEndpointHandler].[ValidateParameters]: Redirect URI '{0}' is not valid for client", normalizedUri));
                        IsValid = false;
                        Error = "unauthorized_client";
                        ErrorDescription = "'redirect_uri' is unsafe.";
                        ErrorType = Models.AuthErrorType.Unsafe;
                    }
                    else if (string.IsNullOrWhiteSpace(ResponseType))
                    {
                        Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Response Type is empty.");
                        IsValid = false;
                        Error = "unsupported_response_type";
                        ErrorType = Models.AuthErrorType.Safe;
                    }
                    else if (!Constants.SupportedResponseTypes.Contains(ResponseType))
                    {
                        Debug.Show(string.Format("[AuthorizeEndpointHandler].[ValidateParameters]: Response type, {0}, is unsupported.", ResponseType));
                        IsValid = false;
                        Error = "unsupported_response_type";
                        ErrorType = Models.AuthErrorType.Safe;
                    }
                    else
                    {
                        // SupportedResponseTypes was checked just above, so only supported
                        // response types reach this mapping.
                        Flow = Constants.ResponseTypeFlowMapping[ResponseType];

                        if (string.IsNullOrWhiteSpace(ResponseMode))
                        {
                            // The first entry in the flow's allowed modes serves as that flow's
                            // default response mode.
                            ResponseMode = Constants.AllowedResponseModesForFlow[Flow].First();
                        }
                        else if (!Constants.AllowedResponseModesForFlow[Flow].Contains(ResponseMode))
                        {
                            Debug.Show(string.Format("[AuthorizeEndpointHandler].[ValidateParameters]: Response mode, {0}, is unsupported.", ResponseMode));
                            IsValid = false;
                            Error = "unsupported_response_type";
                            ErrorType = Models.AuthErrorType.Safe;
                            // The error goes back in the flow's default mode.
                            ResponseMode = Constants.AllowedResponseModesForFlow[Flow].First();
                            return;
                        }

                        // Each flow is allowed only if the client has the matching flag enabled; a
                        // Flows value that no case covers passes without a check.
                        switch (Flow)
                        {
                            case Flows.AuthorizationCode:
                                if (!Client.CodeFlow)
                                {
                                    Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Client is not enabled for code flow.");
                                    IsValid = false;
                                    Error = "unauthorized_client";
                                    ErrorDescription = "Client is unauthorized.";
                                    ErrorType = Models.AuthErrorType.Unsafe;
                                    return;
                                }
                                break;
                            case Flows.Implicit:
                                if (!Client.ImplicitFlow)
                                {
                                    Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Client is not enabled for implicit flow.");
                                    IsValid = false;
                                    Error = "unauthorized_client";
                                    ErrorDescription = "Client is unauthorized.";
                                    ErrorType = Models.AuthErrorType.Unsafe;
                                    return;
                                }
                                break;
                            case Flows.Hybrid:
                                if (!Client.HybridFlow)
                                {
                                    Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Client is not enabled for hybrid flow.");
                                    IsValid = false;
                                    Error = "unauthorized_client";
                                    ErrorDescription = "Client is unauthorized.";
                                    ErrorType = Models.AuthErrorType.Unsafe;
                                    return;
                                }
                                break;
                        }

                        // Trimming happens first, so a scope made only of whitespace counts as
                        // empty. The trimmed value also replaces the stored raw string.
                        ScopesRaw = ScopesRaw?.Trim();
                        if (string.IsNullOrWhiteSpace(ScopesRaw))
                        {
                            Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Scopes are empty.");
                            IsValid = false;
                            Error = "invalid_request";
                            ErrorType = Models.AuthErrorType.Safe;
                        }
                        else
                        {
                            // Splits the scope string on single spaces; a null result means
                            // parsing failed, which is reported separately from an empty scope.
                            var scopesList = ScopeValidator.ParseScopes(ScopesRaw, ' ');
                            if (scopesList == null)
                            {
                                Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Scopes failed parsing.");
                                IsValid = false;
                                Error = "invalid_request";
                                ErrorType = Models.AuthErrorType.Safe;
                            }
                            else
                            {
                                //if openid scope is in use then openid_connect-specific validations must be performed
                                //http://openid.net/specs/openid-connect-core-1_0.html#AuthRequestValidation
                                IsOpenIdFlow = scopesList.Contains("openid");

                                // Response types whose requirement is Identity or IdentityOnly can
                                // only be satisfied when the "openid" scope is present.
                                var requirement = Constants.ResponseTypeScopeRequirement[ResponseType];
                                if ((requirement == ScopeRequirement.Identity || requirement == ScopeRequirement.IdentityOnly) && !IsOpenIdFlow)
                                {
                                    //http://openid.net/specs/openid-connect-core-1_0.html#Authentication
                                    Debug.Show(string.Format("[AuthorizeEndpointHandler].[ValidateParameters]: Missing required scope for response_type {0}.", ResponseType));
                                    IsValid = false;
                                    Error = "invalid_request";
                                    ErrorType = Models.AuthErrorType.Safe;
                                    return;
                                }

                                //The userInfo scope has been deprecated and the profile scope is being used instead in the SA OIDC spec
                                var scopeValidator = new ScopeValidator();
                                // On success the validator exposes the matching configured
                                // ScopeElement objects through ValidatedScopes, and the next line
                                // reads them.
                                if (!scopeValidator.ValidateScopesWithRealm(scopesList, _oIdcService.Scopes))
                                {
                                    Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Unknown scope.");
                                    IsValid = false;
                                    Error = "invalid_scope";
                                    ErrorType = Models.AuthErrorType.Safe;
                                }
                                else
                                {
                                    Scopes = scopeValidator.ValidatedScopes;
                                    // OpenID-specific scopes are refused unless "openid" itself
                                    // was requested.
                                    if (scopeValidator.OidcScopeDetected && !IsOpenIdFlow)
                                    {
                                        Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: OpenID scope detected for non OpenID flow.");
                                        IsValid = false;
                                        Error = "invalid_scope";
                                        ErrorType = Models.AuthErrorType.Safe;
                                    }
                                    else if (scopeValidator.RestrictedScopesFound(Client, scopesList))
                                    {
                                        Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Client scope restriction found.");
                                        IsValid = false;
                                        Error = "unauthorized_client";
                                        ErrorType = Models.AuthErrorType.Unsafe;
                                    }
                                    else if (!scopeValidator.CrossCheckScopesWithResponseType(ResponseType))
                                    {
                                        Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Scope not supported for response type.");
                                        IsValid = false;
                                        Error = "invalid_scope";
                                        ErrorType = Models.AuthErrorType.Unsafe;
                                    }
                                    else if (string.IsNullOrWhiteSpace(Nonce) && (Flow == Flows.Implicit || Flow == Flows.Hybrid)) //http://openid.net/specs/openid-connect-core-1_0.html#ImplicitAuthRequest
                                    {
                                        Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Nonce is required for Implicit and Hybrid flows.");
                                        IsValid = false;
                                        Error = "invalid_request";
                                        ErrorType = Models.AuthErrorType.Safe;
                                    }
                                    else
                                    {
                                        // Examples: "600" gives 600; "-1" is rejected as negative;
                                        // "abc", "1.5" and values beyond the int range fail
                                        // TryParse and are rejected. When max_age is absent,
                                        // MaxAgeInt keeps its default of 0.
                                        if (!string.IsNullOrWhiteSpace(MaxAgeString))
                                        {
                                            int maxAge;
                                            if (int.TryParse(MaxAgeString, out maxAge))
                                            {
                                                if (maxAge >= 0)
                                                {
                                                    MaxAgeInt = maxAge;
                                                }
                                                else
                                                {
                                                    Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Max age can not be less than 0.");
                                                    IsValid = false;
                                                    Error = "invalid_request";
                                                    ErrorType = Models.AuthErrorType.Safe;
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                Debug.Show("[AuthorizeEndpointHandler].[ValidateParameters]: Max age invalid format.");
                                                IsValid = false;
                                                Error = "invalid_request";
                                                ErrorType = Models.AuthErrorType.Safe;
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            //prompt=login: this will be left up to the DSP in _oDSP.GetAuthStatus
                                        }

                                        // Only this line ever sets IsValid to true, and every
                                        // earlier check has to pass for execution to reach it.
                                        IsValid = true;

                                        //Set the output variables so handler knows what to generate
                                        CreateAuthCode = Constants.AuthCodeResponseTypes.Contains(ResponseType);
                                        CreateAccessToken = Constants.AccessTokenResponseTypes.Contains(ResponseType);
                                        CreateIdToken = Constants.IdTokenResponseTypes.Contains(ResponseType);

                                        IdTokenId = Guid.NewGuid().ToString("N");
                                        AccessTokenId = Guid.NewGuid().ToString("N");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the response parameters first and then serializes them according to ResponseMode.
        /// form_post produces an HTML page, query and fragment produce a URL, and any other mode
        /// falls through and returns an empty string.
        /// </summary>
        public string ProduceResponseContent()
        {
            //Initialize the output variable for auth endpoint handler
            var responseContent = string.Empty;

            //this is the final package content
            var responseParams = new NameValueCollection();

            //The request was invalid (initial validity check or failed to authenticate)
            if (!IsValid)
            {
                // Error, ErrorDescription and State may be null at this point; the form_post
                // output skips null or empty values.
                responseParams.Add("error", Error);
                responseParams.Add("error_description", ErrorDescription);
                responseParams.Add("state", State);

                // An error can occur before ResponseMode is defaulted or checked, so query mode is
                // the fallback.
                if (!Constants.SupportedResponseModes.Contains(ResponseMode))
                {
                    ResponseMode = "query";
                }
            }
            else
            {
                //Otherwise, let's issue some tokens and make a response content
                //This should generate a cookie and parse the most up-to-date time whether this is a load balanced environment or not
                var authTime = GetCookieAuthenticationTime();
                Debug.Show(string.Format("[AuthorizeEndpointHandler].[ProduceResponseContent]: Authentication time: {0}", authTime.ToEpoch()));

                //create some user claims
                var claimsPrincipal = ClaimsService.CreatePrincipal(User, new[] { "password" }, Constants.RealmConfig.RealmName, _oIdcService.Claims.OfType<ClaimElement>(), Scopes.Select(s => s.Id).ToList(), _oIdcService, authTime.ToEpoch());

                var tokenService = new TokenService();

                string authCode = string.Empty;
                string accessToken = string.Empty;
                string idToken = string.Empty;


                if (CreateAuthCode)
                {
                    // The scope IDs are joined with commas for the code, while the access token
                    // below receives them as a list; the nonce is carried along as well.
                    authCode = tokenService.CreateAuthorizationCode(ClientID, authTime, _oIdcService.Realm.AuthorizationCodeLifetime, RedirectUriRaw, User.UserID, string.Join(",", Scopes.Select(scopeEl => scopeEl.Id).ToArray()), Nonce);
                    responseParams.Add("code", authCode);
                }
                if (CreateAccessToken)
                {
                    accessToken = tokenService.CreateAccessToken(AccessTokenId, _oIdcService.Realm, claimsPrincipal, Client, Scopes.Select(scopeEl => scopeEl.Id).ToList(), _oIdcService);
                    responseParams.Add("access_token", accessToken);
                    // token_type is always Bearer whenever an access token is returned.
                    responseParams.Add("token_type", "Bearer");
                }
                // The ID token is created last because it receives the access token and code
                // produced just above; each of these is an empty string when it was not issued in
                // this response.
                if (CreateIdToken)
                {
                    idToken = tokenService.CreateIdentityToken(IdTokenId, _oIdcService.Realm, claimsPrincipal, Client, Nonce, accessToken, authCode);
                    responseParams.Add("id_token", idToken);
                }
                // session_state is added only for OpenID requests that return a code or an ID
                // token. A response that returns only an access token gets none.
                if ((CreateAuthCode || CreateIdToken) && IsOpenIdFlow)
                {
                    var sessionState = GenerateSessionStateString();
                    responseParams.Add("session_state", sessionState);
                }
                // State is echoed on both the success path and the error path.
                responseParams.Add("state", State);
            }

            // query and fragment share one builder method, which reads ResponseMode again to
            // decide where the parameters go.
            switch (ResponseMode)
            {
                case "form_post":
                    responseContent = GenerateFormPostString(responseParams);
                    break;
                case "fragment":
                case "query":
                    responseContent = GenerateRedirectString(responseParams);
                    break;
            }
            Debug.Show(string.Format("[AuthorizeEndpointHandler].[ProduceResponseContent]: Generated response {0}", responseContent));
            return responseContent;
        }

        private string GenerateRedirectString(NameValueCollection responseParams)
        {
            var existingQuery = string.Empty;
            var questionMarkIndex = RedirectUri.AbsoluteUri.IndexOf('?');
            if (questionMarkIndex >= 0)
            {
                // A URI that ends in '?' yields an empty existing query instead of a substring
                // starting past the end.
                existingQuery = (questionMarkIndex < (RedirectUri.AbsoluteUri.Length - 1)) ? RedirectUri.AbsoluteUri.Substring(questionMarkIndex + 1) : string.Empty;
            }
            // The collection returned by ParseQueryString URL-encodes names and values when
            // ToString is called, which is how the merged parameters are serialized below.
            var existingParams = HttpUtility.ParseQueryString(existingQuery);
            existingParams.Add(responseParams);
            var redirectBuilder = new UriBuilder(RedirectUri.AbsoluteUri);
            if (ResponseMode == "query")
            {
                redirectBuilder.Query = existingParams.ToString();
            }
            else
            {
                redirectBuilder.Fragment = existingParams.ToString();
            }
            return redirectBuilder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Emits one hidden input per non-empty parameter, with names, values and the action URL
        /// all HTML-attribute-encoded. The body's onload handler submits the form to the redirect
        /// URI as soon as the page loads.
        /// </summary>
        private string GenerateFormPostString(NameValueCollection responseParams)
        {
            var postContent = new StringBuilder();
            foreach (var key in responseParams)
            {
                // Null and empty values are skipped, so for example a missing state or
                // error_description produces no input at all.
                if (responseParams[(string)key] != null && responseParams[(string)key].Length > 0)
                {
                    postContent.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", HttpUtility.HtmlAttributeEncode((string)key), HttpUtility.HtmlAttributeEncode(responseParams[(string)key]));
                }
            }
            return string.Format("<html><body onload=\"javascript:document.forms[0].submit()\"><form method=\"post\" action=\"{0}\">{1}</form></body></html>", HttpUtility.HtmlAttributeEncode(RedirectUri.AbsoluteUri), postContent);
        }

        private string GenerateSessionStateString()
        {
            SessionCookieValue = Encryption.GenerateSHA256Key();
            var salt = Encryption.GenerateSHA1Key();
            var origin = RedirectUri.Scheme + "://" + RedirectUri.Host;
            if (!RedirectUri.IsDefaultPort)
            {
                origin = origin + ":" + RedirectUri.Port;
            }
            // The four parts are concatenated with no separators and then hashed as UTF-8 bytes.
            var unhashedConcat = ClientID + origin + SessionCookieValue + salt;
            var data = Encoding.UTF8.GetBytes(unhashedConcat);
            byte[] hashed;
            using (var sha256 = new SHA256CryptoServiceProvider())
            {
                hashed = sha256.ComputeHash(data);
            }
            // The salt is appended unhashed after the dot, and the hash part is URL-safe base64.
            return UrlSafeBase64.Encode(hashed) + "." + salt;
        }

        /// <summary>
        /// Returns the user's authentication time in UTC from a forms-authentication ticket kept in
        /// a cookie whose name depends on the realm number. A ticket that is readable and matches
        /// the user is reused unless max_age has elapsed; an expired ticket is reissued in the same
        /// cookie, and in every other case a new cookie is created. Whenever a ticket is newly
        /// issued, the returned time is the current time.
        /// </summary>
        private DateTime GetCookieAuthenticationTime()
        {
            var generateCookie = false;
            var authenticationTime = DateTime.UtcNow;
            var cookieName = string.Format("{0}.NorsaNo{1}", "sa_opathn", Tools.GetRealmNumber());

            // A cookie that is missing, null, unreadable, of the wrong version or for another user
            // all lead to the generateCookie path below.
            if (HttpContext.Current.Request.Cookies.AllKeys.Contains(cookieName))
            {
                var cachedCookie = HttpContext.Current.Request.Cookies[cookieName];
                if (cachedCookie != null)
                {
                    FormsAuthenticationTicket ticket = null;
                    // An empty or unreadable value throws; it counts as no ticket.
                    try { ticket = FormsAuthentication.Decrypt(cachedCookie.Value); } catch (Exception) { }
                    // A ticket is accepted only when its Version equals
                    // ApplianceEnvironment.SharedSecret converted to Int16 and its Name matches
                    // the current user ID, ignoring case.
                    if ((ticket != null) && (ticket.Version == Convert.ToInt16(ApplianceEnvironment.SharedSecret))
                        && string.Equals(ticket.Name, User.UserID, StringComparison.InvariantCultureIgnoreCase))
                    {
                        //Use the authentication time from cookie and check the expiration in the else
                        if (MaxAgeInt == 0)
                        {
                            //If max age is supplied as zero, then use the authentication time in the cookie, but don't check expiration
                            authenticationTime = ticket.IssueDate.ToUniversalTime();
                            Debug.Show(string.Format("[AuthorizeEndpointHandler].[GetCookieAuthenticationTime]: Max age is 0. Using cookie value: {0}", authenticationTime.ToEpoch()));
                        }
                        else if (DateTime.UtcNow < ticket.IssueDate.ToUniversalTime().AddSeconds(MaxAgeInt))
                        {
                            //Not an expired cookie, so accept the cookie value and don't change anything
                            authenticationTime = ticket.IssueDate.ToUniversalTime();
                            Debug.Show(string.Format("[AuthorizeEndpointHandler].[GetCookieAuthenticationTime]: Using cookie value: {0}", authenticationTime.ToEpoch()));
                        }
                        else
                        {
                            //Cookie has expired, so we need to set a new one
                            var newTicket = new FormsAuthenticationTicket(Convert.ToInt16(ApplianceEnvironment.SharedSecret), User.UserID, DateTime.Now, DateTime.Now.AddMinutes(FormsAuthentication.Timeout.TotalMinutes), Tools.ReadBooleanAppSettings("FBAPersistence", false), string.Empty, FormsAuthentication.FormsCookiePath);
                            cachedCookie.Value = FormsAuthentication.Encrypt(newTicket);
                            // A request cookie has only its value: it gets what a new one gets.
                            cachedCookie.HttpOnly = true;
                            cachedCookie.Domain = FormsAuthentication.CookieDomain;
                            if (newTicket.IsPersistent)
                            {
                                cachedCookie.Expires = newTicket.Expiration;
                            }
                            // Set replaces any cookie of the same name already queued on the
                            // response, so the refreshed ticket is the one the client receives.
                            HttpContext.Current.Response.Cookies.Set(cachedCookie);
                            //use the new cookie
                            authenticationTime = newTicket.IssueDate.ToUniversalTime();
                            Debug.Show(string.Format("[AuthorizeEndpointHandler].[GetCookieAuthenticationTime]: Time elapsed. Updating cookie with current time: {0}", authenticationTime.ToEpoch()));
                        }
                    }
                    else
                    {
                        //version isn't set right or usernames don't match
                        generateCookie = true;
                    }
                }
                else
                {
                    //cached cookie is null
                    generateCookie = true;
                }
            }
            else
            {
                //no cookie found
                generateCookie = true;
            }

            if (generateCookie)
            {
                //Create a cookie and use that value
                var newCookie = new HttpCookie(cookieName);
                // Built with the same version, name, lifetime and persistence rules as the
                // refreshed ticket above, so both paths produce tickets that pass the acceptance
                // check on later requests.
                var timeoutTicket = new FormsAuthenticationTicket(Convert.ToInt16(ApplianceEnvironment.SharedSecret), User.UserID, DateTime.Now, DateTime.Now.AddMinutes(FormsAuthentication.Timeout.TotalMinutes), Tools.ReadBooleanAppSettings("FBAPersistence", false), string.Empty, FormsAuthentication.FormsCookiePath);
                newCookie.Value = FormsAuthentication.Encrypt(timeoutTicket);
                newCookie.HttpOnly = true;
                // The domain is set only when one is configured; otherwise the cookie keeps the
                // browser's default host scoping.
                if (FormsAuthentication.CookieDomain != null)
                {
                    newCookie.Domain = FormsAuthentication.CookieDomain;
                }
                // Without this setting the cookie has no Expires and lasts only for the browser
                // session.
                if (Tools.ReadBooleanAppSettings("FBAPersistence", false))
                {
                    newCookie.Expires = timeoutTicket.Expiration;
                }
                HttpContext.Current.Response.AppendCookie(newCookie);
                authenticationTime = timeoutTicket.IssueDate.ToUniversalTime();
                Debug.Show(string.Format("[AuthorizeEndpointHandler].[GetCookieAuthenticationTime]: Creating cookie with value: {0}", authenticationTime.ToEpoch()));
            }

            // Every path produces a UTC time: either the cookie ticket's IssueDate or the current
            // time.
            return authenticationTime;
        }
    }
}

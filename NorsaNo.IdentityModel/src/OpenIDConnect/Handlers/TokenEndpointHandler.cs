/*
 * Handles token requests for OAuth 2.0 and OpenID Connect, turning a form-encoded request into a
 * JSON body of tokens or an error. Callers run three steps in order: ExtractParameters reads the
 * form fields and client credentials, ValidateParameters authenticates the client and hands the
 * request to one of four grant-specific validators, and ProduceResponseContent builds the JSON.
 * The validators pass their results through the handler's properties, setting IsValid, Error,
 * ErrorDescription, Scopes, User, IsOpenIdFlow and sometimes RefreshToken, and
 * ProduceResponseContent then reads them. Consent records in the user's profile tie the client to
 * token ids, and later refreshes look those records up again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.Security;
using Net.NorsaNo.Transaction;
using Newtonsoft.Json;
using NorsaNo.Environment;
using NorsaNo.Foundation;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Extensions;
using NorsaNo.IdentityModel.OpenIDConnect.Models;
using NorsaNo.IdentityModel.OpenIDConnect.Services;
using NorsaNo.IdentityModel.OpenIDConnect.Validators;
using MFA.Utilities;
using MFA.WebControls;

namespace NorsaNo.IdentityModel.OpenIDConnect.Handlers
{
    /// <summary>
    /// OpenId Connect provider token
    /// </summary>
    internal class TokenEndpointHandler : IEndpointHandler
    {
        /// <summary>
        /// Configuration section holding the registered clients, the realm's scopes and claim
        /// definitions, and realm settings such as token lifetimes and consent storage; every step
        /// reads from it.
        /// </summary>
        private readonly OpenIdConnectSection _oIdcService;

        /// <summary>
        /// Decrypted authorization code. Only the authorization code flow sets it, and when it is
        /// non-null it supplies the authentication time in GetAuthenticationTime.
        /// </summary>
        internal AuthorizationCode AuthCode { get; set; }

        /// <summary>
        /// Client matched in ValidateParameters. The flow validators dereference it without a null
        /// check, which works because they only run after client authentication has succeeded.
        /// </summary>
        internal ClientElement Client { get; set; }

        internal string ClientID { get; set; }

        internal string ClientSecret { get; set; }

        internal string Code { get; set; }

        internal string Error { get; set; }

        internal string ErrorDescription { get; set; }

        internal string GrantType { get; set; }

        /// <summary>
        /// True when the validated scopes include the OpenID scope. Only then does the response
        /// carry an id_token and the consent record keep an ID token id.
        /// </summary>
        internal bool IsOpenIdFlow { get; set; }

        /// <summary>
        /// Starts false and is set true only at the end of a flow validator whose checks all
        /// passed; ProduceResponseContent branches on it.
        /// </summary>
        internal bool IsValid { get; set; }

        /// <summary>
        /// Copied from the authorization code and passed into the ID token; the other grants leave
        /// it null.
        /// </summary>
        internal string Nonce { get; set; }

        internal string Password { get; set; }

        internal string RedirectUri { get; set; }

        internal string RefreshTokenString { get; set; }

        /// <summary>
        /// Realm scope elements accepted by the validator. Every flow that succeeds sets this, and
        /// ProduceResponseContent reads it without a null check.
        /// </summary>
        internal List<ScopeElement> Scopes { get; set; }

        internal string ScopesRaw { get; set; }

        /// <summary>
        /// Subject of the issued tokens. It stays null in the client credentials flow, so no claims
        /// principal is built there.
        /// </summary>
        internal ContextUser User { get; set; }

        internal string Username { get; set; }

        /// <summary>
        /// Refresh token to return. The code and password flows build a new one, and the refresh
        /// flow decrypts the one in the request; null means the response has no refresh_token.
        /// </summary>
        internal RefreshToken RefreshToken { get; set; }
        
        /// <summary>
        /// Token identifiers are created once per request, and the same values go into the issued
        /// tokens and the stored consent, so a later refresh can find the consent through rtid.
        /// </summary>
        internal string AccessTokenId { get; set; }

        internal string IdTokenId { get; set; }

        internal string RefreshTokenId { get; set; }

        internal TokenEndpointHandler(OpenIdConnectSection settings)
        {
            _oIdcService = settings;
            // Both start empty rather than null. Flows that set only Error leave ErrorDescription
            // empty, and ProduceResponseContent then leaves it out of the JSON.
            Error = String.Empty;
            ErrorDescription = String.Empty;
        }

        /// <summary>
        /// Only copies raw values from the request; checking them is left to ValidateParameters.
        /// </summary>
        public void ExtractParameters(NameValueCollection formBody, NameValueCollection headers)
        {
            // Get returns null for an absent field, so later checks use IsNullOrEmpty or
            // IsNullOrWhiteSpace rather than comparing with an empty string.
            GrantType = formBody.Get("grant_type");
            ScopesRaw = formBody.Get("scope");
            Code = formBody.Get("code");
            RedirectUri = formBody.Get("redirect_uri");
            Username = formBody.Get("username");
            Password = formBody.Get("password");
            RefreshTokenString = formBody.Get("refresh_token");

            // An Authorization header takes precedence: when it is present, client_id and
            // client_secret in the form are ignored, even if the header can't be parsed.
            if (headers["Authorization"] != null)
            {
                Debug.Show(string.Format("[TokenEndpointHandler].[ExtractParameters]: Attempting to extract client data via header param."));

                var basic = headers["Authorization"];
                try
                {
                    // Removes the Basic prefix and base64-decodes the rest; a payload that is not
                    // valid base64 throws and is handled by the catch below.
                    var svcCredentials = Convert.FromBase64String(basic.Replace("Basic ", ""));
                    var svcCredentialsString = Encoding.UTF8.GetString(svcCredentials);

                    // Splits at the first colon, so a decoded app:s3cr:et gives ClientID app and
                    // ClientSecret s3cr:et. With no colon, IndexOf returns -1, Substring throws,
                    // and both properties stay null.
                    this.ClientID = svcCredentialsString.Substring(0, svcCredentialsString.IndexOf(':'));
                    this.ClientSecret = svcCredentialsString.Substring(svcCredentialsString.IndexOf(':') + 1);
                }
                catch (Exception ex)
                {
                    // A header that is not Basic with "id:secret" leaves the client unknown.
                    Debug.Show(string.Format("[TokenEndpointHandler].[ExtractParameters]: Unreadable Basic credentials: {0}", ex.Message));
                }
            } else
            {
                Debug.Show(string.Format("[TokenEndpointHandler].[ExtractParameters]: Attempting to extract client data via form params."));

                this.ClientID = formBody["client_id"];
                this.ClientSecret = formBody["client_secret"];
            }

            Debug.Show(String.Format("[TokenEndpointHandler].[ExtractParameters]: Scopes = {0}. Grant Type  = {1} ", ScopesRaw, GrantType));
        }

        /// <summary>
        /// Validates parameters and assigns IsValid, Error and ErrorDescription
        /// </summary>
        public void ValidateParameters()
        {
            // Checks run in a fixed order and stop at the first failure: client id, client secret,
            // client authentication, grant type, then the grant-specific flow. Only the first
            // failing check's error is reported.
            if (String.IsNullOrEmpty(ClientID))
            {
                Debug.Show(String.Format("[TokenEndpointHandler].[ValidateParameters]: Client ID is not present."));

                IsValid = false;
                Error = "invalid_request";
                ErrorDescription = "Missing Client ID.";
            }
            else if (String.IsNullOrEmpty(ClientSecret))
            {
                Debug.Show(String.Format("[TokenEndpointHandler].[ValidateParameters]: Client secret not present."));

                IsValid = false;
                Error = "invalid_request";
                ErrorDescription = "Missing Client secret.";
            }
            else
            {
                Debug.Show(String.Format("[TokenEndpointHandler].[ValidateParameters]: Attempting to authenticate client."));

                // Looks the id and secret up among the configured clients; a null result means
                // nothing matched.
                Client = _oIdcService.Clients.OfType<ClientElement>().ValidateClient(ClientID, ClientSecret);

                if (Client == null)
                {
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateParameters]: Client authentication failed."));

                    IsValid = false;
                    Error = "access_denied";
                    ErrorDescription = "Request is unauthorized.";
                }
                else
                {
                    // A blank grant_type, or one not in the supported list, is rejected before any
                    // token ids are created.
                    if (String.IsNullOrWhiteSpace(GrantType) || !Constants.SupportedGrantTypes.Contains(GrantType))
                    {
                        IsValid = false;
                        Error = "invalid_grant";
                        ErrorDescription = "Missing or invalid grant_type.";
                    }
                    else
                    {
                        // Pre-generate the ID's of the Access Token, ID Token, and Refresh Token.
                        // We need to know this so we can save the consent BEFORE sending out the response.
                        IdTokenId = Guid.NewGuid().ToString("N");
                        // The N format gives 32 hex digits with no hyphens.
                        AccessTokenId = Guid.NewGuid().ToString("N");
                        RefreshTokenId = Guid.NewGuid().ToString("N");

                        // Validate different flows here to set Error, ErrorDescription and IsValid
                        switch (GrantType)
                        {
                            case "authorization_code":
                                ValidateAuthorizationCodeFlow();
                                break;
                            case "client_credentials":
                                ValidateClientCredentialsFlow();
                                break;
                            case "password":
                                ValidateResourceOwnerPasswordFlow();
                                break;
                            case "refresh_token":
                                ValidateRefreshTokenFlow();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generates the output of the Endpoint
        /// </summary>
        /// <returns></returns>
        public string ProduceResponseContent()
        {
            // Builds a flat map of strings and serializes it, so expires_in is written as a JSON
            // string, not a number.
            var response = new Dictionary<string, string>();

            // Must run after ValidateParameters. IsValid is only true once a flow has set Client
            // and Scopes.
            if (IsValid)
            {
                var tokenService = new TokenService();

                ClaimsPrincipal claimsPrincipal = null;

                // User is null only in the client credentials flow, where the access token is
                // created with a null principal.
                if (User != null)
                {
                    var authTime = GetAuthenticationTime();
                    Debug.Show(String.Format("[TokenEndpointHandler].[ProduceResponseContent]: Authentication time: {0}", authTime));

                    // Passes password and client as the authentication methods for the password
                    // grant, and password alone for the other grants that carry a user, together
                    // with the granted scope ids and the configured claim elements.
                    claimsPrincipal = ClaimsService.CreatePrincipal(User, GrantType.Equals("password") ? new[] { "password", "client" } : new[] { "password" },
                        Constants.RealmConfig.RealmName, _oIdcService.Claims.OfType<ClaimElement>(), Scopes.Select(s => s.Id).ToList(),
                        _oIdcService, authTime);
                }

                var accessToken = tokenService.CreateAccessToken(AccessTokenId, _oIdcService.Realm,
                                                    claimsPrincipal, Client, Scopes.Select(scopeEl => scopeEl.Id).ToList(), _oIdcService);

                response.Add("access_token", accessToken);

                if (IsOpenIdFlow)
                {
                    // The ID token receives the nonce from the code and the access token string
                    // just created.
                    var identityToken = tokenService.CreateIdentityToken(IdTokenId, _oIdcService.Realm, claimsPrincipal,
                                                                Client, Nonce, accessToken);
                    response.Add("id_token", identityToken);
                }

                // Covers both a newly built token and, in the refresh flow, the decrypted request
                // token, which is encrypted again here with its rid and exp unchanged.
                if (RefreshToken != null)
                {
                    response.Add("refresh_token", RefreshToken.EncryptRefreshToken());
                }

                response.Add("token_type", "Bearer");
                response.Add("expires_in", DateTime.UtcNow.ToSeconds(_oIdcService.Realm.AccessTokenLifetime).ToString());
            }
            else
            {
                // An error response carries error and, when it is set, error_description; for
                // example, a failed scope check in the client credentials flow gives
                // {"error":"invalid_scope"}.
                response.Add("error", Error);
                if (!String.IsNullOrWhiteSpace(ErrorDescription))
                    response.Add("error_description", ErrorDescription);
            }

            return JsonConvert.SerializeObject(response, Formatting.None);
        }

        private void ValidateAuthorizationCodeFlow()
        {
            // The client's permission for this flow is checked first. The single-use cache entry
            // is written only after the code, client, expiry and redirect_uri have all matched.
            if (!Client.CodeFlow)
            {
                Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: Client ID is not enabled for authorization code flow."));

                IsValid = false;
                Error = "unauthorized_client";
                ErrorDescription = "Unauthorized flow.";
            }
            else if (String.IsNullOrWhiteSpace(Code))
            {
                Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: Authorization code is not present in request."));

                IsValid = false;
                Error = "invalid_request";
                ErrorDescription = "Code not present.";
            }
            else
            {
                // A null result covers any code that can't be decrypted.
                AuthCode = AuthorizationCode.DecryptAuthCode(Code);

                if (AuthCode == null)
                {
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: Authorization code failed decryption."));

                    IsValid = false;
                    Error = "invalid_grant";
                    ErrorDescription = "Invalid code.";
                }
                else if (!AuthCode.id.Equals(Client.Id, StringComparison.InvariantCultureIgnoreCase))
                {
                    // This ties the code to the authenticated client, compared without regard to
                    // case, so one client's code can't be redeemed with another client's
                    // credentials.
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: Client IDs don't match."));

                    IsValid = false;
                    Error = "invalid_grant";
                    ErrorDescription = "Invalid client.";
                }
                else if (DateTime.UtcNow > AuthCode.exp)
                {
                    // exp is compared with UtcNow, so the code's expiry is treated as a UTC time.
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: Authorization code is expired."));

                    IsValid = false;
                    Error = "invalid_grant";
                    ErrorDescription = "Invalid code.";
                }
                else if (String.IsNullOrWhiteSpace(RedirectUri))
                {
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: redirect_uri is not present in request."));

                    IsValid = false;
                    Error = "invalid_request";
                    ErrorDescription = "Missing redirect_uri.";
                }
                else if (!AuthCode.uri.Equals(RedirectUri, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The redirect_uri must equal the one recorded in the code, ignoring case.
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: redirect_uri is invalid."));

                    IsValid = false;
                    Error = "invalid_request";
                    ErrorDescription = "Invalid redirect_uri.";
                }
                else if (HttpRuntime.Cache.Add("oidc-code-" + JsonConvert.SerializeObject(AuthCode), AuthCode, null, AuthCode.exp, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null) != null)
                {
                    // A code is redeemed once: this process keeps the redeemed ones until they expire.
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: Authorization code was already redeemed."));

                    // Cache.Add returns null when it stores a new entry and returns the existing
                    // item when the key is already there, so the first redemption passes and any
                    // repeat ends here. The key is the code's serialized contents, and the entry
                    // lasts until the code's own exp. Because it is written before the scope
                    // checks, a code that then fails those checks can't be tried again.
                    IsValid = false;
                    Error = "invalid_grant";
                    ErrorDescription = "Invalid code.";
                }
                else
                {
                    // The nonce is copied only when the code carries one; otherwise Nonce stays
                    // null.
                    if (!string.IsNullOrWhiteSpace(AuthCode.nce))
                    {
                        Nonce = AuthCode.nce;
                    }

                    var scopeValidator = new ScopeValidator();
                    // Scopes stored in codes and refresh tokens are comma-separated, unlike the
                    // space-separated scope field of the form.
                    var scopes = ScopeValidator.ParseScopes(AuthCode.scp, ',');

                    if (scopes == null)
                    {
                        Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: Auth code does not have scopes."));

                        IsValid = false;
                        Error = "invalid_request";
                        ErrorDescription = "Invalid scopes.";
                    }
                    else if (!scopeValidator.ValidateScopesWithRealm(scopes, _oIdcService.Scopes))
                    {
                        IsValid = false;
                        Error = "invalid_scope";
                    }
                    else
                    {
                        IsOpenIdFlow = scopeValidator.OidcScopeDetected;
                        Scopes = scopeValidator.ValidatedScopes;
                        // No credentials are checked here; the user is rebuilt from the code's
                        // subject.
                        User = new ContextUser(AuthCode.sub, true, false);

                        // && binds tighter than ||, so a refresh token is issued when openid and
                        // offline_access are both granted, or when a resource scope is granted
                        // without openid, and in either case only if the client allows the refresh
                        // flow; openid alone gives none.
                        if ((scopeValidator.OfflineAccessScopeDetected && IsOpenIdFlow || scopeValidator.ResourceScopeDetected && !IsOpenIdFlow) && Client.RefreshTokenFlow)
                        {
                            // at is copied from the code so later refreshes keep the original
                            // authentication time; chk 1 makes the refresh flow check consent
                            // again.
                            RefreshToken = new RefreshToken()
                            {
                                rid = RefreshTokenId,
                                id = AuthCode.id,
                                sub = AuthCode.sub,
                                scps = AuthCode.scp,
                                at = AuthCode.at,
                                exp = DateTime.UtcNow.AddHours(_oIdcService.Realm.RefreshTokenLifetime),
                                chk = 1
                            };
                        }

                        // Writes the new token ids into the user's stored consent for this client
                        // before the tokens exist. It does nothing when consent storage is off or
                        // no consent is stored for this client.
                        UpdateConsentByClientId();

                        IsValid = true;
                    }
                }
            }
        }

        private void ValidateClientCredentialsFlow()
        {
            // Client credentials carry no user: scopes are required, openid and offline_access are
            // refused, and no refresh token or consent record is produced.
            if (!Client.ClientCredentialsFlow)
            {
                Debug.Show(String.Format("[TokenEndpointHandler].[ValidateAuthorizationCodeFlow]: Client ID is not enabled for client credentials flow."));

                IsValid = false;
                Error = "unauthorized_client";
                ErrorDescription = "Unauthorized flow.";
            }
            else if (String.IsNullOrWhiteSpace(ScopesRaw))
            {
                IsValid = false;
                Error = "invalid_request";
            }
            else
            {
                var scopeValidator = new ScopeValidator();
                // The scope field is split on spaces, so read write gives two entries.
                var scopes = ScopeValidator.ParseScopes(ScopesRaw, ' ');

                if (scopes == null)
                {
                    IsValid = false;
                    Error = "invalid_request";
                }
                else if (!scopeValidator.ValidateScopesWithRealm(scopes, _oIdcService.Scopes))
                {
                    IsValid = false;
                    Error = "invalid_scope";
                }
                else if (scopeValidator.OidcScopeDetected || scopeValidator.OfflineAccessScopeDetected)
                {
                    IsValid = false;
                    Error = "invalid_request";
                }
                else
                {
                    // Scopes is assigned before the restricted-scope check, so it is already set
                    // even when that check fails.
                    Scopes = scopeValidator.ValidatedScopes;

                    if (scopeValidator.RestrictedScopesFound(Client, scopes))
                    {
                        IsValid = false;
                        Error = "unauthorized_client";
                    }
                    else
                        IsValid = true;
                }
            }
        }

        private void ValidateResourceOwnerPasswordFlow()
        {

            // Validate License
            if (ApplianceEnvironment.LicenseStatus != default(LicenseStatus))
            {
                // This runs only when a license status has been recorded. It first tries to fetch
                // and apply a newer key, and rejects the request only if that fails and the status
                // counts as expired.
                if (!RetrieveLicenseUpdate()) {
                    if (IsLicenseExpired())
                    {
                        Debug.Show(string.Format("[TokenEndpointHandler].[ValidateResourceOwnerPasswordFlow]: NorsaNo appliance license validation failed with {0}.", Enum.GetName(typeof(LicenseStatus), ApplianceEnvironment.LicenseStatus)));

                        IsValid = false;
                        Error = "invalid_license";
                        ErrorDescription = "Invalid NorsaNo license.";
                        // Returns early, so the client and credential checks below are skipped.
                        return;
                    }
                }
                             
            }

            // After the license gate, the order is flow permission, scopes, restricted scopes,
            // username, password, and then the credential check.
            if (!Client.ResourceOwnerFlow)
            {
                Debug.Show(String.Format("[TokenEndpointHandler].[ValidateResourceOwnerPasswordFlow]: Client ID is not enabled for resource owner password flow."));

                IsValid = false;
                Error = "unauthorized_client";
                ErrorDescription = "Unauthorized flow.";
            }
            else if (String.IsNullOrWhiteSpace(ScopesRaw))
            {
                IsValid = false;
                Error = "invalid_request";
            }
            else
            {
                var scopeValidator = new ScopeValidator();
                var scopes = ScopeValidator.ParseScopes(ScopesRaw, ' ');

                if (scopes == null)
                {
                    IsValid = false;
                    Error = "invalid_request";
                }
                else if (!scopeValidator.ValidateScopesWithRealm(scopes, _oIdcService.Scopes))
                {
                    IsValid = false;
                    Error = "invalid_scope";
                }
                else
                {
                    IsOpenIdFlow = scopeValidator.OidcScopeDetected;
                    Scopes = scopeValidator.ValidatedScopes;

                    if (scopeValidator.RestrictedScopesFound(Client, scopes))
                    {
                        IsValid = false;
                        Error = "unauthorized_client";
                    }
                    else if (String.IsNullOrWhiteSpace(Username))
                    {
                        IsValid = false;
                        Error = "invalid_grant";
                    }
                    else if (String.IsNullOrWhiteSpace(Password))
                    {
                        IsValid = false;
                        Error = "invalid_grant";
                    }
                    else
                    {
                        // The user is looked up before the throttle check, so attempts are counted
                        // per user.
                        User = new ContextUser();
                        User.GetUser(Username, true, false);
                        // A throttled request is logged as a failure but does not add another
                        // failed attempt; a wrong password adds one, and a correct one clears the
                        // count.
                        if (ThrottleManager.AllowAttempt(User))
                        {
                            if (!Membership.ValidateUser(Username, Password))
                            {
                                TransactionManager.LogAuthTransaction(ApplianceEnvironment.ApplianceInfo, Username, false, "OAuth token endpoint failure.", "");
                                IsValid = false;
                                Error = "invalid_grant";
                                ThrottleManager.AddFailedAttempt(User);
                                return;
                            }
                            else
                            {
                                ThrottleManager.ClearAttempts(User);
                                TransactionManager.LogAuthTransaction(ApplianceEnvironment.ApplianceInfo, Username, true, "OAuth token endpoint success.", "");
                            }
                        }
                        else
                        {
                            TransactionManager.LogAuthTransaction(ApplianceEnvironment.ApplianceInfo, Username, false, "OAuth token endpoint failure.", "");
                            IsValid = false;
                            Error = "invalid_grant";
                            return;
                        }

                        // Same issuance rule as the code flow. Here at is the current time because
                        // the password was just checked, and the scopes are joined with commas to
                        // match the separator the refresh flow parses.
                        if ((scopeValidator.OfflineAccessScopeDetected && IsOpenIdFlow || scopeValidator.ResourceScopeDetected && !IsOpenIdFlow) && Client.RefreshTokenFlow)
                        {
                            RefreshToken = new RefreshToken()
                            {
                                rid = RefreshTokenId,
                                id = Client.Id,
                                sub = Username,
                                scps = String.Join(",", scopes),
                                at = DateTime.UtcNow.ToEpoch(),
                                exp = DateTime.UtcNow.AddHours(_oIdcService.Realm.RefreshTokenLifetime),
                                chk = 1
                            };
                        }

                        // With consent storage on, any earlier consent for this client is replaced
                        // by one listing the requested scopes and the new token ids;
                        // StillHasConsent and UpdateConsentByRefreshTokenId later match against
                        // it.
                        if (_oIdcService.Realm.StoreConsent)
                        {
                            SaveConsent(new Consent()
                            {
                                id = ClientID,
                                scps = scopes,
                                atid = AccessTokenId,
                                idtid = IsOpenIdFlow ? IdTokenId : null,
                                rtid = RefreshToken != null ? RefreshTokenId : null
                            });
                        }

                        IsValid = true;
                    }
                }
            }
        }

        /// <summary>
        /// Checks in order: token present, decryptable, not expired, issued to this client, and
        /// client still allowed to refresh; then come the scope and consent checks.
        /// </summary>
        private void ValidateRefreshTokenFlow()
        {
            if (String.IsNullOrWhiteSpace(RefreshTokenString))
            {
                Debug.Show(String.Format("[TokenEndpointHandler].[ValidateRefreshTokenFlow]: Refresh Token is not present in request."));

                IsValid = false;
                Error = "invalid_request";
                ErrorDescription = "Refresh Token not present.";
            }
            else
            {
                // A null result covers any token that can't be decrypted.
                RefreshToken = RefreshToken.DecryptRefreshToken(RefreshTokenString);

                if (RefreshToken == null)
                {
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateRefreshTokenFlow]: Refresh Token failed decryption."));

                    IsValid = false;
                    Error = "invalid_grant";
                    ErrorDescription = "Invalid refresh_token.";
                }
                else if (DateTime.UtcNow > RefreshToken.exp)
                {
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateRefreshTokenFlow]: Refresh token is expired."));

                    IsValid = false;
                    Error = "invalid_token";
                    ErrorDescription = "Expired refresh token.";
                }
                else if (!RefreshToken.id.Equals(Client.Id, StringComparison.InvariantCultureIgnoreCase))
                {
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateRefreshTokenFlow]: Client IDs don't match."));

                    IsValid = false;
                    Error = "invalid_grant";
                    ErrorDescription = "Invalid client.";
                }
                else if (!Client.RefreshTokenFlow)
                {
                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateRefreshTokenFlow]: Refresh Token flow has been disabled for client."));

                    IsValid = false;
                    Error = "invalid_client";
                    ErrorDescription = "Client is not authorized for refresh tokens.";
                }
                else
                {
                    var scopeValidator = new ScopeValidator();
                    var scopes = ScopeValidator.ParseScopes(RefreshToken.scps, ',');

                    if (scopes == null)
                    {
                        Debug.Show(String.Format("[TokenEndpointHandler].[ValidateRefreshTokenFlow]: Refresh Token does not have scopes."));

                        IsValid = false;
                        Error = "invalid_request";
                        ErrorDescription = "Invalid scopes.";
                    }
                    else
                    {
                        // A scope parameter can only narrow the request: every listed scope must
                        // appear in the token, so a token with openid,profile passes scope=profile
                        // but fails scope=email. The granted Scopes are still built from the
                        // token's full list.
                        if (!String.IsNullOrWhiteSpace(ScopesRaw))
                        {
                            var scopesToValidate = ScopeValidator.ParseScopes(ScopesRaw, ' ');

                            foreach (var scopeToValidate in scopesToValidate)
                            {
                                if (!scopes.Contains(scopeToValidate))
                                {
                                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateRefreshTokenFlow]: Invalid scope requested."));

                                    IsValid = false;
                                    Error = "invalid_scope";
                                    return;
                                }
                            }
                        }

                        if (!scopeValidator.ValidateScopesWithRealm(scopes, _oIdcService.Scopes))
                        {
                            IsValid = false;
                            Error = "invalid_scope";
                        }
                        else
                        {
                            IsOpenIdFlow = scopeValidator.OidcScopeDetected;
                            Scopes = scopeValidator.ValidatedScopes;
                            // The user is restored from the token's subject; no credentials are
                            // checked.
                            User = new ContextUser(RefreshToken.sub, true, false);

                            // Only tokens marked chk 1 are checked against the stored consent;
                            // every token built in this handler carries that mark.
                            if (RefreshToken.chk == 1)
                            {
                                if (!StillHasConsent())
                                {
                                    Debug.Show(String.Format("[TokenEndpointHandler].[ValidateRefreshTokenFlow]: Consent has been revoked."));

                                    IsValid = false;
                                    Error = "invalid_grant";
                                    ErrorDescription = "Consent has been revoked by the user.";
                                    return;
                                }

                                // Records the new access and ID token ids on the consent whose
                                // rtid matches this token's rid. The rtid stays the same because
                                // the same refresh token is returned.
                                UpdateConsentByRefreshTokenId();
                            }

                            IsValid = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks the first available source: the authorization code, then a matching session ticket
        /// cookie, then the refresh token, and otherwise the current time, always as an epoch
        /// value.
        /// </summary>
        private long GetAuthenticationTime()
        {
            var authTime = DateTime.UtcNow.ToEpoch();
            // The cookie name includes the realm number, so each realm reads its own session
            // cookie.
            var cookieName = string.Format("{0}.NorsaNo{1}", "sa_opathn", Tools.GetRealmNumber());

            if (AuthCode != null)
            {
                authTime = AuthCode.at;
                Debug.Show(String.Format("[TokenEndpointHandler].[GetAuthenticationTime]: Retrieving auth time from code: {0}", authTime));
            }
            else if (HttpContext.Current.Request.Cookies.AllKeys.Contains(cookieName))
            {
                var cookie = HttpContext.Current.Request.Cookies[cookieName];
                if (cookie != null)
                {
                    FormsAuthenticationTicket ticket = null;
                    // An empty or unreadable value throws; it counts as no ticket.
                    try { ticket = FormsAuthentication.Decrypt(cookie.Value); } catch (Exception) { }
                    // The ticket counts only if its Version equals the shared secret converted to
                    // a 16-bit integer and its Name matches the current user's id, ignoring case.
                    // If the cookie exists but fails here, the current time is kept and the
                    // refresh token's at is never consulted. User is non-null because this method
                    // is only called when a user exists.
                    if (ticket != null && ticket.Version == Convert.ToInt16(ApplianceEnvironment.SharedSecret) && 
                        string.Equals(ticket.Name, User.UserID, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // IssueDate is in local time, so it is converted to UTC before the epoch
                        // conversion.
                        authTime = ticket.IssueDate.ToUniversalTime().ToEpoch();
                        Debug.Show(String.Format("[TokenEndpointHandler].[GetAuthenticationTime]: Retrieving auth time from cookie: {0}", authTime));
                    }
                }
            }
            else if (RefreshToken != null)
            {
                authTime = RefreshToken.at;
                Debug.Show(String.Format("[TokenEndpointHandler].[GetAuthenticationTime]: Retrieving auth time from refresh_token: {0}", authTime));
            }
            else
            {
                Debug.Show(String.Format("[TokenEndpointHandler].[GetAuthenticationTime]: Using current time: {0}", authTime));
            }

            return authTime;
        }

        /// <summary>
        /// Returns true without looking anything up when consent storage is off. Otherwise it needs
        /// a stored consent for this client whose scopes equal the granted ones, and a null User
        /// gives false.
        /// </summary>
        private bool StillHasConsent()
        {
            var hasConsent = false;

            if (_oIdcService.Realm.StoreConsent)
            {
                if (User != null)
                {
                    var consentService = new ConsentService();
                    var consents = consentService.RetrieveConsentsFromProfile(_oIdcService.Realm.ConsentProperty, User.UserID, User);

                    if (consents != null)
                    {
                        foreach (var consent in consents)
                        {
                            if (Client.Id.Equals(consent.id))
                            {
                                var scopes = Scopes.Select(s => s.Id).ToList();

                                // sort both collections to allow SequenceEquals to work.
                                scopes.Sort();
                                // Sort changes the consent's list in place; that changed list is
                                // not saved back here.
                                consent.scps.Sort();

                                // Order is ignored but duplicates count: a stored profile,openid
                                // matches granted openid,profile, while openid,openid does not
                                // match openid.
                                if (consent.scps.SequenceEqual(scopes))
                                {
                                    hasConsent = true;
                                }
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
        /// Updates only an existing consent and never creates one; without stored consents or a
        /// matching client id, nothing is written.
        /// </summary>
        private void UpdateConsentByClientId()
        {
            if (_oIdcService.Realm.StoreConsent)
            {
                if (User != null && Client != null)
                {
                    var consentService = new ConsentService();
                    var consents = consentService.RetrieveConsentsFromProfile(_oIdcService.Realm.ConsentProperty, User.UserID, User);

                    if (consents != null)
                    {
                        // Takes the first consent whose id equals Client.Id exactly. It overwrites
                        // all three token ids, clearing idtid without openid and rtid without a
                        // refresh token, then saves the whole list back.
                        var currentConsent = consents
                            .FirstOrDefault(c => c.id == Client.Id);

                        if (currentConsent != null)
                        {
                            currentConsent.atid = AccessTokenId;
                            currentConsent.idtid = IsOpenIdFlow ? IdTokenId : null;
                            currentConsent.rtid = RefreshToken != null ? RefreshTokenId : null;

                            consentService.SaveConsentsToProfile(consents, _oIdcService.Realm.ConsentProperty, User);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs only on a refresh whose token is marked for consent checks, after StillHasConsent
        /// has passed.
        /// </summary>
        private void UpdateConsentByRefreshTokenId()
        {
            if (_oIdcService.Realm.StoreConsent)
            {
                if (User != null && RefreshToken != null)
                {
                    var consentService = new ConsentService();
                    var consents = consentService.RetrieveConsentsFromProfile(_oIdcService.Realm.ConsentProperty, User.UserID, User);

                    if (consents != null)
                    {
                        // The consent is found by refresh token id rather than client id, so only
                        // the grant that issued this refresh token is updated.
                        var currentConsent = consents
                            .FirstOrDefault(c => c.rtid == RefreshToken.rid);

                        if (currentConsent != null)
                        {
                            currentConsent.atid = AccessTokenId;
                            currentConsent.idtid = IsOpenIdFlow ? IdTokenId : null;

                            consentService.SaveConsentsToProfile(consents, _oIdcService.Realm.ConsentProperty, User);
                        }
                    }
                }
            }
        }

        private void SaveConsent(Consent newConsent)
        {
            var consentService = new ConsentService();
            // A missing list becomes an empty one, so a user's first consent is still stored. User
            // must be non-null, which holds in the password flow that calls this.
            var consents = consentService.RetrieveConsentsFromProfile(_oIdcService.Realm.ConsentProperty, User.UserID, User) ?? new List<Consent>();

            // Removing by id before adding keeps at most one consent per client id.
            consents.RemoveAll(c => c.id == newConsent.id);
            consents.Add(newConsent);

            consentService.SaveConsentsToProfile(consents, _oIdcService.Realm.ConsentProperty, User);
        }

        /// <summary>
        /// Retrieves the current license key and applies it
        /// </summary>
        /// <returns></returns>
        private bool RetrieveLicenseUpdate()
        {
            // Returns true only when a fetched key is accepted; any exception is logged and
            // treated as no update.
            var license_updated = false;

            try
            {
                var license_key = TransactionManager.GetLicenseToggle();

                if (LicenseHandler.SetLicenseKey(license_key))
                {
                    license_updated = true;
                }
            }
            catch (Exception ex)
            {
                var msg = string.Format("[TokenEndpointHandler].[RetrieveLicenseUpdate] Exception: {0}", ex);
                Logging.LogMsg(msg, 0, -1, 60003, String.Empty, null, "");
            }

            return license_updated;
        }

        /// <summary>
        /// Checks to see if Appliance License is expired
        /// </summary>
        /// <returns></returns>
        private bool IsLicenseExpired()
        {
            DateTime licExp, licWarn;
            var licValid = LicenseHandler.CheckLicenseKeyStatus(out licExp, out licWarn);

            // The result rests on the environment's license status: expired, not yet valid and no
            // license count as expired, and any other status passes.
            return (ApplianceEnvironment.LicenseStatus == LicenseStatus.LICENSE_EXPIRED ||
                ApplianceEnvironment.LicenseStatus == LicenseStatus.LICENSE_NOT_YET_VALID ||
                ApplianceEnvironment.LicenseStatus == LicenseStatus.NO_LICENSE);
        }
    }
}

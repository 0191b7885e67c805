/*
 * Implements token revocation for authenticated clients. ExtractParameters reads the token and
 * client credentials from a Basic Authorization header or, when there is none, from form fields.
 * ValidateParameters authenticates the client, checks its Revocation flag and classifies the token
 * by its shape. It then revokes by deleting the consents held by the calling client in the token
 * subject's profile, which IntrospectionHandler's consent checks then no longer find.
 * ProduceResponseContent returns an error object when IsValid is false and an empty body on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Claims;
using System.Text;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Extensions;
using NorsaNo.IdentityModel.OpenIDConnect.Models;
using NorsaNo.IdentityModel.OpenIDConnect.Services;
using NorsaNo.IdentityModel.OpenIDConnect.Validators;
using MFA;
using System.Text.RegularExpressions;
using MFA.WebControls;
using Newtonsoft.Json;

namespace NorsaNo.IdentityModel.OpenIDConnect.Handlers
{
    internal class RevocationHandler : IEndpointHandler
    {
        /// <summary>
        /// Configuration used for client authentication, JWT validation and the realm's consent
        /// property.
        /// </summary>
        private readonly OpenIdConnectSection _oIdcService;

        internal string Token { get; set; }
        internal string TokenTypeHint { get; set; }
        internal RefreshToken RefreshToken { get; set; }

        internal string ClientID { get; set; }
        internal string ClientSecret { get; set; }
        internal bool IsValid { get; set; }
        internal string Error { get; set; }
        internal string ErrorDescription { get; set; }
        internal JwtValidated ValidatedJwt { get; set; }
        internal ClientElement Client { get; set; }

        /// <summary>
        /// Initializes a new instance of handler
        /// </summary>
        internal RevocationHandler(OpenIdConnectSection settings)
        {
            _oIdcService = settings;
            Error = string.Empty;
            ErrorDescription = string.Empty;
        }

        public void ExtractParameters(NameValueCollection requestParams)
        {
            // Query-string input is rejected; revocation reads a form body and headers.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Extracts parameters from a formBody NameValueCollection
        /// </summary>
        public void ExtractParameters(NameValueCollection formBody, NameValueCollection headers)
        {
            Token = formBody.Get("token");
            TokenTypeHint = formBody.Get("token_type_hint");

            // As in introspection, a present Authorization header wins, and the form credentials
            // are not read.
            if (headers["Authorization"] != null)
            {
                Debug.Show("[RevocationHandler].[ExtractParameters]: Attempting to extract client data via header param.");
                var auth = headers["Authorization"];
                try
                {
                    // Splits at the first colon. A value without a colon makes Substring throw,
                    // which is caught below and leaves ClientID null, so validation reports
                    // "Missing Client ID."
                    var credBytes = Convert.FromBase64String(auth.Replace("Basic ", ""));
                    var userPass = Encoding.UTF8.GetString(credBytes);
                    ClientID = userPass.Substring(0, userPass.IndexOf(':'));
                    ClientSecret = userPass.Substring(userPass.IndexOf(':') + 1);
                }
                catch (Exception ex)
                {
                    // A header that is not Basic with "id:secret" leaves the client unknown.
                    Debug.Show(string.Format("[RevocationHandler].[ExtractParameters]: Unreadable Basic credentials: {0}", ex.Message));
                }
            }
            else
            {
                Debug.Show("[RevocationHandler].[ExtractParameters]: Attempting to extract client data via form params.");

                ClientID = formBody["client_id"];
                ClientSecret = formBody["client_secret"];
            }
        }

        /// <summary>
        /// Validates the token and sets response error if token is not valid
        /// </summary>
        public void ValidateParameters()
        {
            // Validation order is ID, secret, client authentication, Revocation flag, token
            // presence; the first failure decides Error.
            if (string.IsNullOrEmpty(ClientID))
            {
                Debug.Show("[RevocationHandler].[ValidateParameters]: Client ID is not present.");
                IsValid = false;
                Error = "invalid_request";
                ErrorDescription = "Missing Client ID.";
            }
            else if (string.IsNullOrEmpty(ClientSecret))
            {
                Debug.Show("[RevocationHandler].[ValidateParameters]: Client secret not present.");
                IsValid = false;
                Error = "invalid_request";
                ErrorDescription = "Missing Client secret.";
            }
            else
            {
                Debug.Show("[RevocationHandler].[ValidateParameters]: Attempting to authenticate client.");
                Client = _oIdcService.Clients.OfType<ClientElement>().ValidateClient(ClientID, ClientSecret);
                // Failed authentication is answered with unauthorized_client and the same
                // description used for a client without the Revocation flag.
                if (Client == null)
                {
                    Debug.Show("[RevocationHandler].[ValidateParameters]: Client authentication failed.");
                    IsValid = false;
                    Error = "unauthorized_client";
                    ErrorDescription = "Client is unauthorized.";
                }
                else if (!Client.Revocation)
                {
                    Debug.Show("[RevocationHandler].[ValidateParameters]: Client unable to perform revocation.");
                    IsValid = false;
                    Error = "unauthorized_client";
                    ErrorDescription = "Client is unauthorized.";
                }
                else if (string.IsNullOrWhiteSpace(Token))
                {
                    Debug.Show("[RevocationHandler].[ValidateParameters]: Missing token parameter.");
                    IsValid = false;
                    Error = "invalid_request";
                    ErrorDescription = "Request is missing 'token' parameter.";
                }
                else
                {
                    // Uses the same shape test as introspection: two or three dot-separated
                    // base64url-style segments are treated as a JWT, and anything else as a
                    // refresh token.
                    TokenTypeHint = Regex.IsMatch(Token, @"^[A-Za-z0-9-_=]+\.[A-Za-z0-9-_=]+\.?[A-Za-z0-9-_.+/=]*$") ? "access_token" : "refresh_token";

                    switch (TokenTypeHint)
                    {
                        case "access_token":
                            RevokeJwt();
                            break;
                        case "refresh_token":
                            RevokeRefreshToken();
                            break;
                        default:
                            Debug.Show("[RevocationHandler].[ValidateParameters]: Unknown token type.");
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
            var response = new Dictionary<string, string>();

            // Only failures produce a body: "error" is always present, and "error_description"
            // only when it is non-blank.
            if (!IsValid)
            {
                response.Add("error", Error);
                if (!string.IsNullOrWhiteSpace(ErrorDescription))
                    response.Add("error_description", ErrorDescription);

                return JsonConvert.SerializeObject(response, Formatting.None);
            }
            else
            {
                // Success returns an empty string rather than a JSON object.
                return string.Empty;
            }
        }

        private void RevokeRefreshToken()
        {
            // A refresh token that fails decryption is an invalid_token error, unlike the JWT
            // path, which answers an unusable token with success.
            RefreshToken = RefreshToken.DecryptRefreshToken(Token);
            if (RefreshToken == null)
            {
                Debug.Show("[RevocationHandler].[RevokeRefreshToken]: Refresh Token failed decryption.");
                IsValid = false;
                Error = "invalid_token";
                ErrorDescription = "Invalid token";
            }
            else if (string.IsNullOrWhiteSpace(RefreshToken.id) || string.Compare(RefreshToken.id, ClientID, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                // The refresh token's id must be non-blank and equal the authenticated ClientID,
                // ignoring case, so a client can revoke only its own refresh tokens.
                Debug.Show("[RevocationHandler].[RevokeRefreshToken]: Client id mismatch.");
                IsValid = false;
                Error = "invalid_client";
                ErrorDescription = "Invalid client";
            }
            else
            {
                ContextUser user = new ContextUser();
                user.GetUser(RefreshToken.sub, true, false);

                var consentService = new ConsentService();
                // Consents are looked up with the token's sub value as the user key.
                var storedConsents = consentService.RetrieveConsentsFromProfile(_oIdcService.Realm.ConsentProperty, RefreshToken.sub, user);
                if (storedConsents != null)
                {
                    // Removes every consent whose id equals ClientID with a case-sensitive match
                    // and saves the list back. A null list means nothing is saved, but the
                    // revocation still succeeds.
                    storedConsents.RemoveAll(c => c.id == ClientID);
                    consentService.SaveConsentsToProfile(storedConsents, _oIdcService.Realm.ConsentProperty, user);
                }
                IsValid = true;
            }
        }

        private void RevokeJwt()
        {
            var validator = new JwtValidator();
            ValidatedJwt = validator.ValidateAccessToken(_oIdcService, Token, "");
            // A token that fails validation is answered with success, so ProduceResponseContent
            // returns an empty body and nothing is removed.
            if (ValidatedJwt.IsError)
            {
                Debug.Show("[RevocationHandler].[RevokeJwt]: access_token JWT validation failed.");
                IsValid = true;
            }
            else
            {
                var clientIdClaim = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "client_id");
                // A token with no client_id claim is also answered with success, and nothing is
                // removed.
                if (clientIdClaim == null || string.IsNullOrWhiteSpace(clientIdClaim.Value))
                {
                    Debug.Show("[RevocationHandler].[RevokeJwt]: access_token missing client_id claim.");
                    IsValid = true;
                }
                else if (string.Compare(clientIdClaim.Value, ClientID, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    // A client may revoke only a token whose client_id claim matches its own ID,
                    // ignoring case; any other token gives invalid_client.
                    Debug.Show("[RevocationHandler].[RevokeJwt]: Client not associated with JWT.");
                    IsValid = false;
                    Error = "invalid_client";
                    ErrorDescription = "Invalid client";
                }
                else
                {
                    var subClaim = ValidatedJwt.Claims.FirstOrDefault(c => c.Type == "sub");

                    // Without a subject there is no profile to update, so the call succeeds with
                    // no changes.
                    if (subClaim == null || string.IsNullOrWhiteSpace(subClaim.Value))
                    {
                        Debug.Show("[RevocationHandler].[RevokeJwt]: Subject claim was not found or is empty");
                        IsValid = true;
                    }
                    else
                    {
                        // Get user dataobject
                        ContextUser user = new ContextUser();
                        user.GetUser(subClaim.Value, true, false);

                        var consentService = new ConsentService();
                        // Consents come from the subject's profile, under the property named by
                        // the realm's ConsentProperty.
                        var storedConsents = consentService.RetrieveConsentsFromProfile(_oIdcService.Realm.ConsentProperty, subClaim.Value, user);

                        if (storedConsents != null)
                        {
                            // All of this client's consents for the user are removed, not just the
                            // one tied to this token, so the client's other tokens for that user
                            // lose their consent too.
                            storedConsents.RemoveAll(c => c.id == ClientID);
                            consentService.SaveConsentsToProfile(storedConsents, _oIdcService.Realm.ConsentProperty, user);
                        }

                        IsValid = true;
                    }
                }
            }
        }
    }
}

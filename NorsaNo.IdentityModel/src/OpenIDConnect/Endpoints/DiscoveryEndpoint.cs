/*
 * Serves the provider's two discovery documents, chosen by the route's action value: the OpenID
 * Provider configuration and the JSON Web Key Set. OnInit reads the action and builds the JSON
 * through LoadOpConfiguration or LoadJsonWebKeys. The result is written with status 200 through
 * WriteResponse. An unknown action gets an invalid_request error, and any exception gets a
 * server_error. Both builders read the section loaded once in the constructor, and both return a
 * disabled message when the section is missing or the realm is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Models;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Endpoints
{
    public class DiscoveryEndpoint : EndpointBase
    {
        /// <summary>
        /// Loaded in the constructor; may be null when the section is absent, and both builders
        /// check for that.
        /// </summary>
        private readonly OpenIdConnectSection _oIdcService;

        public DiscoveryEndpoint()
        {
            _oIdcService = RetrieveOpenIdConnectSection();
        }

        protected override void OnInit(EventArgs e)
        {
            try
            {
                var responseValue = string.Empty;
                // If the route carries no action, action is null and the Replace below throws,
                // which the catch turns into a server_error.
                var action = Page.RouteData.Values["action"] as string;
                Debug.Show(string.Format("[DiscoveryEndpoint].[OnInit]: Received action '{0}'.", action));

                // Strips ".json" so that "jwks.json" and "jwks" reach the same branch; the
                // comparisons below also ignore case.
                action = action.Replace(".json", "");

                if (string.Compare("openid-configuration", action, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    //  this handles the type openid-configuration
                    responseValue = LoadOpConfiguration();
                }
                else if (string.Compare("jwks", action, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    //  this handles the type jwks
                    responseValue = LoadJsonWebKeys();
                }
                else
                {
                    //  this handles failure: unknown action
                    WriteErrorResponse("invalid_request", "Unknown action", Constants.ErrorStatusCodeMapping["invalid_request"]);
                    // Returning here skips the 200 write below, since the error response has
                    // already been written.
                    return;
                }

                // The disabled message from either builder also goes out here, with status 200.
                WriteResponse(responseValue, 200);
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[DiscoveryEndpoint].[OnInit]: Encountered exception: {0}.", ex.ToString()));
                WriteErrorResponse("server_error", "Server error", Constants.ErrorStatusCodeMapping["server_error"]);
            }
        }

        /// <summary>
        /// This function returns the OP configuration in JSON format
        /// </summary>
        private string LoadOpConfiguration()
        {
            string responseValue = string.Empty;

            // A null section or a disabled realm produces the disabled message instead of the
            // document.
            if (_oIdcService != null && _oIdcService.Realm.Enabled)
            {
                //  collect the scopes after filtering on discoverable scopes..
                var scopes = (from ScopeElement scope in _oIdcService.Scopes
                              where scope.Discoverable
                              select scope.Id).ToList();
                
                //  collect the claims after filtering on the discoverable claims..
                var claims = (from ClaimElement claim in _oIdcService.Claims
                               where claim.Discoverable
                               select claim.Name).ToList();

                // The endpoints are published under the configured issuer. The request URL below
                // is only the fallback when no issuer is configured.
                var baseUrl = _oIdcService.Realm.Issuer.TrimEnd('/');

                try
                {
                    if (string.IsNullOrWhiteSpace(baseUrl))
                        baseUrl = Regex.Split(System.Web.HttpContext.Current.Request.Url.AbsoluteUri, ".well-known")[0].TrimEnd('/');                    
                }
                catch (Exception){ }

                var discoveryInfo = new DiscoveryInfo
                {
                    issuer = _oIdcService.Realm.Issuer,
                    authorization_endpoint = baseUrl + "/NorsaNo.aspx",
                    token_endpoint = baseUrl + "/OidcToken.aspx",
                    userinfo_endpoint = baseUrl + "/OidcUserInfo.aspx",
                    end_session_endpoint = baseUrl + "/OidcEndSession.aspx",
                    check_session_iframe = baseUrl + "/OidcCheckSession.aspx",
                    jwks_uri = baseUrl + "/.well-known/jwks",
                    id_token_signing_alg_values_supported = Constants.SupportedSigningAlgorithms,
                    response_types_supported = Constants.SupportedResponseTypes,
                    response_modes_supported = Constants.SupportedResponseModes,
                    grant_types_supported = Constants.SupportedGrantTypes,
                    token_endpoint_auth_methods_supported = Constants.SupportedTokenAuthMethods,
                    subject_types_supported = new List<string> { "public" },
                    claim_types_supported = new List<string> { "normal" },
                    scopes_supported = ((scopes.Count > 0) ? scopes : null),
                    claims_supported = ((claims.Count > 0) ? claims : null)
                };

                // NullValueHandling.Ignore drops null members entirely instead of writing them as
                // null.
                responseValue = Newtonsoft.Json.JsonConvert.SerializeObject(discoveryInfo, Newtonsoft.Json.Formatting.None,
                       new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
            }
            else
            {
                responseValue = "{ \"server_error\":\"Endpoint is disabled\" }";
            }

            return responseValue;
        }

        /// <summary>
        /// This function loads the json web keys
        /// </summary>
        private string LoadJsonWebKeys()
        {
            // Same gate as LoadOpConfiguration: a null section or disabled realm returns the
            // disabled message.
            if (_oIdcService != null && _oIdcService.Realm.Enabled)
            {
                var keys = new List<JsonWebKeyInfo>();
                // Looks up the certificate by the serial number configured in Realm.SigningCert;
                // if none is found, the key list stays empty and the response is {"keys":[]}.
                var signingCert = Tools.FindCertificate(
                        System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                        System.Security.Cryptography.X509Certificates.StoreName.My,
                        System.Security.Cryptography.X509Certificates.X509FindType.FindBySerialNumber, _oIdcService.Realm.SigningCert);

                if (signingCert != null)
                {
                    // x5c carries the whole DER-encoded certificate in standard Base64.
                    var x5c = System.Convert.ToBase64String(signingCert.RawData);
                    // GetCertHash gives the certificate's SHA-1 hash. It is turned into Base64url
                    // by swapping + and / for - and _ and dropping the = padding, and the result
                    // is used as both kid and x5t.
                    var thumbprint = System.Convert.ToBase64String(signingCert.GetCertHash())
                                                            .Replace("+", "-")
                                                            .Replace("/", "_")
                                                            .Replace("=", "");

                    // Only an RSACryptoServiceProvider key yields n and e; for any other key type
                    // both stay empty strings and the key entry is still published.
                    var rsaPublicKey = signingCert.PublicKey.Key as System.Security.Cryptography.RSACryptoServiceProvider;

                    var n = string.Empty;
                    var e = string.Empty;

                    if (rsaPublicKey != null)
                    {
                        var rsaParameters = rsaPublicKey.ExportParameters(false);
                        e = System.Convert.ToBase64String(rsaParameters.Exponent);
                        // The modulus is converted to Base64url like the thumbprint, while the
                        // exponent stays in standard Base64 as ToBase64String returns it.
                        n = System.Convert.ToBase64String(rsaParameters.Modulus).Replace("+", "-").Replace("/", "_").Replace("=", "");
                    }

                    JsonWebKeyInfo key = new JsonWebKeyInfo
                    {
                        kty = "RSA",
                        use = "sig",
                        e = e,
                        n = n,
                        kid = thumbprint,
                        x5t = thumbprint,
                        x5c = new[] { x5c }
                    };

                    keys.Add(key);
                }

                // In String.Format the doubled braces become literal braces, wrapping the
                // serialized array as the keys member.
                return String.Format("{{\"keys\":{0}}}",
                    Newtonsoft.Json.JsonConvert.SerializeObject(keys, Newtonsoft.Json.Formatting.None,
                        new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore }));
            }
            else
            {
                return "{ \"server_error\":\"Endpoint is disabled\" }";
            }
        }
    }
}

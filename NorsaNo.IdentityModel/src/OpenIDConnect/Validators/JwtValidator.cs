/*
 * Validates signed JWTs, both ID tokens and access tokens, issued to clients of an OpenID Connect
 * realm configuration. Both entry points follow the same steps. They resolve a client id, from the
 * argument or else by reading the token without verifying it. They look up that client and reject
 * it if it is missing or disabled. They pick a key with GetSecurityKey, then call ValidateJwt,
 * which checks the signature, issuer, audience and, optionally, lifetime. Failures inside
 * ValidateJwt come back as a JwtValidated with IsError set and invalid_token, not as exceptions.
 */
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using MFA.Utilities;
using System.Collections.Generic;
using NorsaNo.IdentityModel.OpenIDConnect.Models;

namespace NorsaNo.IdentityModel.OpenIDConnect.Validators
{
    internal class JwtValidator
    {
        public JwtValidator()
        {
            // This map is static, so emptying it affects every JwtSecurityTokenHandler in the
            // process. Claim types then stay as written in the token, such as sub or client_id,
            // and validationResponse.Claims carry those short names.
            JwtSecurityTokenHandler.InboundClaimTypeMap = new Dictionary<string, string>();
        }

        internal JwtValidated ValidateIdToken(OpenIdConnectSection oIdcService, string jwt, bool validateLifetime = true, string clientId = "")
        {
            if (string.IsNullOrEmpty(clientId))
            {
                // This read is not verified; it only chooses the client. ValidateJwt then enforces
                // that client's key as the signing key and its id as the audience. A string that
                // cannot be parsed throws here, outside ValidateJwt's try block. If the token has
                // several audiences, only the first is used.
                JwtSecurityToken token = new JwtSecurityToken(jwt);
                clientId = token.Audiences.FirstOrDefault();
                if(string.IsNullOrEmpty(clientId))
                {
                    Debug.Show(string.Format("[JwtValidator].[ValidateIdToken]: Client ID could not be resolved for JWT: {0}", jwt));
                    return new JwtValidated { IsError = true, Error = Constants.Errors.InvalidToken };
                }
            }

            // A missing or disabled client is reported with the same invalid_token error as a bad
            // token.
            ClientElement client = oIdcService.Clients[clientId];
            if(client == null || !client.Enabled)
            {
                Debug.Show(string.Format("[JwtValidator].[ValidateIdToken]: Client not found or disabled {0}", clientId));
                return new JwtValidated { IsError = true, Error = Constants.Errors.InvalidToken };
            }

            SecurityKey securityKey = GetSecurityKey(oIdcService.Realm, client);
            // The client id is required as the audience and the realm issuer as the issuer.
            // Passing validateLifetime as false accepts an expired token.
            JwtValidated validationResponse = ValidateJwt(jwt, clientId, oIdcService.Realm.Issuer, securityKey, validateLifetime);
            // Client is set even when validation failed, so callers get it together with the
            // error.
            validationResponse.Client = client;
            return validationResponse;
        }

        internal JwtValidated ValidateAccessToken(OpenIdConnectSection oIdcService, string jwt, string clientId = "")
        {
            if (string.IsNullOrEmpty(clientId))
            {
                JwtSecurityToken token = new JwtSecurityToken(jwt);
                // The client id comes from the token's client_id claim, not its audience. If that
                // claim is absent, clientId stays empty and the lookup below runs with the empty
                // value.
                Claim clientIdClaim = token.Claims.FirstOrDefault(c => c.Type == Constants.ClaimTypes.ClientId);
                if(clientIdClaim != null)
                {
                    clientId = clientIdClaim.Value;
                }
            }

            ClientElement client = oIdcService.Clients[clientId];
            if (client == null || !client.Enabled)
            {
                Debug.Show(string.Format("[JwtValidator].[ValidateIdToken]: Client not found or disabled {0}", clientId));
                return new JwtValidated { IsError = true, Error = Constants.Errors.InvalidToken };
            }

            SecurityKey securityKey = GetSecurityKey(oIdcService.Realm, client);

            // Audience and issuer are both set to the realm issuer, so an access token must carry
            // the realm's issuer as its aud. Lifetime is always checked here.
            return ValidateJwt(jwt, oIdcService.Realm.Issuer, oIdcService.Realm.Issuer, securityKey, true);
        }

        internal JwtValidated ValidateJwt(string jwt, string audience, string issuer, SecurityKey securityKey, bool validateLifetime)
        {
            // Certificate validation is set to None, so an X509 signing key is used without chain
            // or revocation checks.
            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler
            {
                Configuration = new SecurityTokenHandlerConfiguration()
                {
                    CertificateValidationMode = X509CertificateValidationMode.None,
                    CertificateValidator = X509CertificateValidator.None
                }
            };

            // Issuer and audience are always checked, and only lifetime is left to the caller.
            // Only one signing key is given, so a token signed with any other key fails.
            TokenValidationParameters validationParams = new TokenValidationParameters
            {
                ValidIssuer = issuer,
                ValidAudience = audience,
                ValidateLifetime = validateLifetime,
                ValidateIssuer = true,
                ValidateAudience = true,
                IssuerSigningKey = securityKey
            };

            JwtValidated validationResponse = new JwtValidated();
            try
            {
                SecurityToken securityToken = null;

                // Throws on a bad signature, a wrong issuer or audience, an expired token (when
                // lifetime is checked) or malformed input. The catch below turns each of these
                // into invalid_token and writes the exception only to debug output.
                ClaimsPrincipal claimsPrincipal = handler.ValidateToken(jwt, validationParams, out securityToken);
                JwtSecurityToken jwtSecurityToken = securityToken as JwtSecurityToken;
                validationResponse.Claims = claimsPrincipal.Claims;
                validationResponse.JwtToken = jwtSecurityToken;
            }
            catch(Exception ex)
            {
                Debug.Show(string.Format("[JwtValidator].[ValidateJwt]: Exception: {0}", ex));
                validationResponse.IsError = true;
                validationResponse.Error = Constants.Errors.InvalidToken;
            }

            return validationResponse;
        }

        private SecurityKey GetSecurityKey(RealmElement realmConfig, ClientElement client)
        {
            SecurityKey securityKey = null;

            // HS256 uses the client secret; otherwise the realm's signing certificate is used
            if ((realmConfig.SigningAlgorithm == Constants.SigningAlgorithms.HS256)
                && (client != null))
            {
                // The client secret is Base64-decoded to get the HMAC key bytes. A secret that is
                // not valid Base64 makes Convert.FromBase64String throw FormatException, and this
                // runs outside ValidateJwt's try block.
                securityKey = new InMemorySymmetricSecurityKey(Convert.FromBase64String(client.Secret));
            }
            else
            {
                // Finds the realm's certificate in LocalMachine\My by the serial number held in
                // SigningCert. Its public key then verifies RS256 signatures.
                securityKey = new X509SecurityKey(Tools.FindCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySerialNumber, realmConfig.SigningCert));
            }

            return securityKey;
        }
    }
}

/*
 * Issues authorization codes, access tokens and ID tokens. CreateAccessToken and
 * CreateIdentityToken gather claims from ClaimsService and pass them to SignJwtToken. SignJwtToken
 * signs with HS256 using the client secret, or with RS256 using a LocalMachine certificate. For
 * clients with EncryptJwts set, EncryptJwtToken then downloads the client's JWK set over HTTP and
 * wraps the signed token in an RSA-OAEP/A256GCM JWE. The class has no fields, and each call builds
 * its own helpers, keys and HTTP client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Jose;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Models;
using NorsaNo.IdentityModel.OpenIDConnect.Extensions;
using System.Net.Http;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Services
{
    public class TokenService
    {
        /// <summary>
        /// lifetime is in minutes and exp is stored in UTC, so a lifetime of 5 used at 10:00 UTC
        /// gives an exp of 10:05 UTC. The result is the string from EncryptAuthCode, which is empty
        /// if encryption failed.
        /// </summary>
        internal string CreateAuthorizationCode(string clientId, DateTime authTime, double lifetime, string redirectUri, string subject, string scopes, string nonce)
        {
            AuthorizationCode code = new AuthorizationCode()
            {
                id = clientId,
                exp = DateTime.UtcNow.AddMinutes(lifetime),
                uri = redirectUri,
                sub = subject,
                at = authTime.ToEpoch(),
                scp = scopes,
                nce = nonce
            };
            string encrypted = code.EncryptAuthCode();
            Debug.Show(string.Format("[TokenService].[CreateAuthorizationCode]: Authorization code created: {0}", encrypted));
            return encrypted;
        }

        /// <summary>
        /// The access token's audience is the realm issuer rather than the client, and its expiry
        /// comes from AccessTokenLifetime in SignJwtToken.
        /// </summary>
        internal string CreateAccessToken(string jti, RealmElement realmConfig, ClaimsPrincipal subject, ClientElement client, List<string> scopes, OpenIdConnectSection oidcConfiguration)
        {
            ClaimsService claimsService = new ClaimsService();

            // Create claims for access token
            List<Claim> claims = claimsService.ListAccessTokenClaims(jti, subject, client, scopes, oidcConfiguration);

            // Sign Jwt token - outputs a Jws string
            string accessTokenJwtStr = SignJwtToken(realmConfig, client, claims, new string[]{realmConfig.Issuer});
            Debug.Show(string.Format("[TokenService].[CreateAccessToken]: Access token created: {0}", accessTokenJwtStr));
            return accessTokenJwtStr;
        }

        /// <summary>
        /// The ID token carries every principal claim plus jti and iat, with the client id as
        /// audience. atHash and cHash take the raw access token and code and are hashed here. Each
        /// optional claim is skipped when its argument is blank.
        /// </summary>
        internal string CreateIdentityToken(string jti, RealmElement realmConfig, ClaimsPrincipal subject, ClientElement client, string nonce = "", string atHash = "", string cHash = "")
        {
            ClaimsService claimsService = new ClaimsService();

            // Get identity token claims
            List<Claim> claims = claimsService.ListIdentityTokenClaims(subject).ToList();

            claims.Add(new Claim("jti", jti));

            if (!string.IsNullOrWhiteSpace(nonce))
                claims.Add(new Claim("nonce", nonce));
            if (!string.IsNullOrWhiteSpace(atHash))
                claims.Add(new Claim("at_hash", HashClaimData(atHash)));
            if (!string.IsNullOrWhiteSpace(cHash))
                claims.Add(new Claim("c_hash", HashClaimData(cHash)));

            claims.Add(new Claim("iat", DateTime.UtcNow.ToEpoch().ToString(), ClaimValueTypes.Integer));

            // Sign Jwt token - outputs a Jws string
            string identityTokenJwtStr = SignJwtToken(realmConfig, client, claims, new string[] { client.Id });
            Debug.Show(string.Format("[TokenService].[CreateIdentityToken]: Identity token created: {0}", identityTokenJwtStr));
            return identityTokenJwtStr;
        }

        /// <summary>
        /// Any algorithm missing from SupportedSigningAlgorithms falls back to certificate signing.
        /// Only audience[0] is used. Both branches set nbf to now and exp to now plus
        /// AccessTokenLifetime hours, ID tokens included: with a lifetime of 1, exp is one hour
        /// after nbf.
        /// </summary>
        internal string SignJwtToken(RealmElement realmConfig, ClientElement client, List<Claim> claims, string[] audience)
        {
            // create token. 
            SecurityToken securityToken;
            string jwtStr = string.Empty;
            SigningCredentials signingCredentials = null;

            if (Constants.SupportedSigningAlgorithms.Contains(realmConfig.SigningAlgorithm))
            {
                switch (realmConfig.SigningAlgorithm)
                {
                    case "HS256":
                        // client.Secret must be Base64 text; otherwise Convert.FromBase64String
                        // throws FormatException.
                        var symmetricKey = new InMemorySymmetricSecurityKey(Convert.FromBase64String(client.Secret));
                        signingCredentials = new SigningCredentials(symmetricKey,
                            "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256",
                            "http://www.w3.org/2001/04/xmlenc#sha256");
                        break;
                    case "RS256":
                        // Finds the certificate by the serial number in realm SigningCert, in the
                        // LocalMachine personal store.
                        var certificate =
                            Tools.FindCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySerialNumber,
                                realmConfig.SigningCert);
                        signingCredentials = new X509SigningCredentials(certificate);
                        break;
                }
            }
            else
            {
                var certificate =
                            Tools.FindCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySerialNumber,
                                realmConfig.SigningCert);
                signingCredentials = new X509SigningCredentials(certificate);
            }

            IDictionary<string, object> jwtHeaders = new Dictionary<string, object>();
            // Handle RS256
            if (signingCredentials is X509SigningCredentials)
            {
                var cert = signingCredentials as X509SigningCredentials;
                var thumb64 = cert.Certificate.GetCertHash().Encode();

                jwtHeaders = new Dictionary<string, object>
                {
                    { "alg", "RS256" },
                    { "x5t", thumb64 },
                    { "kid", thumb64 },
                    { "typ", "JWT" },
                };

                JwtPayload jwtPayload = new JwtPayload(realmConfig.Issuer, audience[0], claims, DateTime.SpecifyKind(DateTimeOffset.UtcNow.DateTime, DateTimeKind.Utc), DateTime.SpecifyKind(DateTimeOffset.UtcNow.DateTime, DateTimeKind.Utc).AddHours(realmConfig.AccessTokenLifetime));
                CheckAmrValue(jwtPayload);

                // Need to create new RSA CSP to handle SHA-256 signing
                RSACryptoServiceProvider rsaPrivateKey = (RSACryptoServiceProvider)cert.Certificate.PrivateKey;
                // ExportParameters(true) needs an exportable private key and throws
                // CryptographicException otherwise. A key that is not an RSACryptoServiceProvider
                // already fails at the cast above.
                RSACryptoServiceProvider rsaCryptoProvider = new RSACryptoServiceProvider();
                rsaCryptoProvider.ImportParameters(rsaPrivateKey.ExportParameters(true));

                jwtStr = Jose.JWT.Encode(jwtPayload.SerializeToJson(), rsaCryptoProvider, JwsAlgorithm.RS256, jwtHeaders);
            }
            else
            {
                // Handle HS256
                securityToken = new JwtSecurityToken(realmConfig.Issuer, audience[0], claims, DateTime.SpecifyKind(DateTimeOffset.UtcNow.DateTime, DateTimeKind.Utc), DateTime.SpecifyKind(DateTimeOffset.UtcNow.DateTime, DateTimeKind.Utc).AddHours(realmConfig.AccessTokenLifetime), signingCredentials);
                // On the HMAC path amr is normalized on the payload before WriteToken serializes
                // and signs it.
                CheckAmrValue(((JwtSecurityToken)securityToken).Payload);

                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                jwtStr = handler.WriteToken(securityToken);
            }

            // This is encrypted with the client public key when the client requires encryption
            if (client.EncryptJwts)
                return EncryptJwtToken(jwtStr, client);
            
            return jwtStr;
        }

        /// <summary>
        /// Makes the signed token the payload of a JWE, producing a nested JWT. With no usable key
        /// it logs and throws CryptographicException. Encoding errors are logged and rethrown, so
        /// such a client never receives an unencrypted token.
        /// </summary>
        internal string EncryptJwtToken(string jwtStr, ClientElement client)
        {
            RSACryptoServiceProvider rsaEncryptionProvider = null;

            string encryptionKeyId = GetRsaPublicKey(client, out rsaEncryptionProvider);

            if ((rsaEncryptionProvider == null) || String.IsNullOrEmpty(encryptionKeyId))
            {
                Logging.LogMsg("[TokenService].[EncryptJwtToken]: No RSA encryption key available for client", 0, -1, 40204);
                throw new CryptographicException("No RSA encryption key is available for the client.");
            }

            {
                // kid tells the client which of its keys decrypts the token; typ marks the outer
                // token as a JWE.
                IDictionary<string, object> jweHeaders = new Dictionary<string, object>
                {
                    { "kid", encryptionKeyId },
                    { "typ", "JWE" },
                };
                try
                {
                    Logging.LogMsg(string.Format("[TokenService].[EncryptJwtToken] Attempting to encrypt with kid={0}", encryptionKeyId), 1, -1, 40204);
                    jwtStr = Jose.JWT.Encode(jwtStr, rsaEncryptionProvider, JweAlgorithm.RSA_OAEP, JweEncryption.A256GCM, null, jweHeaders);
                }
                catch (Exception ex)
                {
                    Logging.LogMsg(string.Format("[TokenService].[EncryptJwtToken]: Exception {0}", ex), 0, -1, 40204);
                    throw;
                }
            }
            return jwtStr;
        }

        /// <summary>
        /// The client's JwksUri is the only key source. An empty URI, or any exception while
        /// fetching or parsing, yields a null provider and an empty key id. EncryptJwtToken turns
        /// that result into an exception.
        /// </summary>
        private string GetRsaPublicKey(ClientElement client, out RSACryptoServiceProvider rsaSP)
        {
            try
            {
                if (!string.IsNullOrEmpty(client.JwksUri))
                {
                    Logging.LogMsg(string.Format("[TokenService].[GetRsaPublicKey] Attempting retrieve JWK from URI '{0}'", client.JwksUri), 1, -1, 40206);
                    return ParseClientJwkUri(client.JwksUri, out rsaSP);
                }
            }
            catch (Exception exJwk)
            {
                Logging.LogMsg(string.Format("[TokenService].[GetRsaPublicKey] Failed to retrieve JWK from URI '{0}'. Error: {1}", client.JwksUri, exJwk), 1, -1, 40206);
            }
            rsaSP = null;
            return "";
        }

        /// <summary>
        /// Takes the first entry in 'keys' whose use is 'enc' and whose kty is 'RSA', ignoring
        /// case; an entry without 'use' is skipped. An x5c certificate wins over n and e. A
        /// matching entry with neither, or no match at all, returns null and an empty id. A missing
        /// 'keys' or 'kty' throws, and GetRsaPublicKey catches it.
        /// </summary>
        private string ParseClientJwkUri(string jwksUri, out RSACryptoServiceProvider rsaSP)
        {
            string keyInfo = RetrieveJwkFromUri(jwksUri);

            JObject jo = JObject.Parse(keyInfo);

            foreach (JToken key in jo["keys"])
            {
                JObject joKey = (JObject)key;
                string requiredJwkUse = "enc";
                string requiredJwkType = "RSA";
                // Only use the RSA key we use this to (a) identify it in JWS header and (b) encrypt data with
                if (joKey["use"] != null && joKey["use"].ToString().Equals(requiredJwkUse, StringComparison.InvariantCultureIgnoreCase) && 
                            joKey["kty"].ToString().Equals(requiredJwkType, StringComparison.InvariantCultureIgnoreCase))
                {
                    // If there is an x509 embedded in JWK set, use it ...
                    // Otherwise - create RSA key from exponent and modulus in JWK
                    if ((joKey["x5c"] != null) && (joKey["x5c"][0] != null))
                    {
                        string x509String = joKey["x5c"][0].ToString();
                        X509Certificate2 certX509 = new X509Certificate2();
                        certX509.Import(UrlSafeBase64.DecodeToBytes(x509String));
                        rsaSP = (RSACryptoServiceProvider)certX509.PublicKey.Key;
                        return joKey["kid"].ToString();
                    }
                    else if ((joKey["n"] != null) && (joKey["e"] != null))
                    {
                        string pubExponent = joKey["e"].ToString();
                        string modulus = joKey["n"].ToString();

                        // Per RFC 7518, e and n are base64url big-endian unsigned integers; the
                        // common exponent 65537 appears as 'AQAB', which decodes to bytes 01 00
                        // 01.
                        byte[] pubExponentBytes = UrlSafeBase64.DecodeToBytes(pubExponent);
                        byte[] modulusBytes = UrlSafeBase64.DecodeToBytes(modulus);
                        // Key should be an array of bytes following rfc-7518 requirements
                        RSAParameters rsaParams = new RSAParameters { Exponent = pubExponentBytes, Modulus = modulusBytes };
                        rsaSP = new RSACryptoServiceProvider();
                        rsaSP.ImportParameters(rsaParams);
                        return joKey["kid"].ToString();
                    }
                }
            }
            rsaSP = null;
            return "";
        }

        /// <summary>
        /// This is a blocking GET, so failures such as a non-success status arrive wrapped in
        /// AggregateException through .Result. The client is disposed even when the request throws.
        /// </summary>
        private string RetrieveJwkFromUri(string jwkUri)
        {
            HttpClient httpClient = new HttpClient();
            String jwkString = String.Empty;
            try
            {
                jwkString = (httpClient.GetStringAsync(jwkUri)).Result;
            }
            finally
            {
                httpClient.Dispose();
            }
            return jwkString;
        }

        /// <summary>
        /// Computes the left-half hash used for at_hash and c_hash. The 32-byte SHA-256 digest of
        /// the UTF-8 text is cut to its first 16 bytes, which encode to a 22-character string.
        /// </summary>
        private string HashClaimData(string tokenToHash)
        {
            // 2. Hash the content.
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
            {
                byte[] bHash = sha.ComputeHash(UTF8Encoding.UTF8.GetBytes(tokenToHash));

                // 3. First 128 bits (16 bytes) to byte[] array.
                byte[] bClaim = new byte[16];
                Array.Copy(bHash, bClaim, 16);

                // 4. Encode the byte[] using URL-Safe Base64 encoding without padding.
                return bClaim.Encode();
            }
        }

        /// <summary>
        /// JwtPayload stores a single amr value as a plain string, whereas OpenID Connect expects
        /// an array, so the value is wrapped in a one-element array. Several amr values already
        /// form an array and are left as they are. With no amr, the default entry's null value
        /// leaves the payload untouched.
        /// </summary>
        private void CheckAmrValue(JwtPayload jp)
        {
            var amr = jp.SingleOrDefault(x => x.Key == "amr");

            if (amr.Value is string)
            {
                jp.Remove("amr");
                jp.Add("amr", new object[] { amr.Value });
            }
        }


    }
}

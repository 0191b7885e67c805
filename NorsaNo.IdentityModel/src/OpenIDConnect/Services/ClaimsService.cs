/*
 * Assembles the claims that describe a signed-in user and chooses which of them go into tokens.
 * CreatePrincipal merges fixed claims (idp, auth_time and optionally amr) with profile values read
 * through the configured ClaimElement list. It filters the standard claims by the requested scopes
 * and wraps the result in a ClaimsPrincipal. TokenService later hands that principal to
 * ListAccessTokenClaims, which copies only a few identity claims, and to ListIdentityTokenClaims,
 * which returns all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

using Newtonsoft.Json;

using MFA.WebControls;
using MFA.Utilities;

using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Extensions;
using System.Globalization;

namespace NorsaNo.IdentityModel.OpenIDConnect.Services
{
    public class ClaimsService
    {
        /// <summary>
        /// authTime is in epoch seconds, and 0 or less means now. A 'sub' claim that comes from the
        /// profile mapping is kept. Otherwise one is added from subject.UserID after all other
        /// claims, so the principal always ends up with a subject.
        /// </summary>
        public static ClaimsPrincipal CreatePrincipal(ContextUser subject, string[] authMethods, string saRealm, IEnumerable<ClaimElement> configuredClaims, List<string> requestedScopes, OpenIdConnectSection oidcConfiguration, long authTime=0)
        {
            if (authTime <= 0)
                authTime = DateTime.UtcNow.ToEpoch();

            List<Claim> claims = new List<Claim>()
            {
                new Claim("idp", saRealm),
                // Get time in Epoch (per spec)
                new Claim("auth_time", authTime.ToString(CultureInfo.InvariantCulture), ClaimValueTypes.Integer)
            };

            // The 'amr' claim is considered part of all basic profiles
            if (oidcConfiguration.Claims.IncludeAuthenticationMethod)
                claims.AddRange(authMethods.Select(a => new Claim("amr", a)));

            // Get desired profile (key) to claim (value) mappings
            Dictionary<string,string> populatedClaims = RetrieveConfiguredProfileClaims(subject, configuredClaims);

            // Claims of the address scope are gathered here and emitted together as one
            // JSON-valued 'address' claim rather than as separate claims.
            Dictionary<string,string> address = new Dictionary<string,string>();

            if (requestedScopes != null)
            {
                // Each claim type mapped to a standard scope is either emitted, when its scope was
                // requested and the profile has a value, or dropped. In both cases it leaves
                // populatedClaims, so only custom types remain afterwards. Example: scope A maps
                // to x and scope B maps to y, and the profile has x, y and z. Requesting only A
                // yields x, drops y and keeps z as a custom claim.
                foreach (string scope in Constants.StandardScopeList)
                {
                    if (Constants.ScopeToClaimsMapping.ContainsKey(scope)) // should always be true
                    {
                        foreach (string claimType in Constants.ScopeToClaimsMapping[scope])
                        {
                            if (requestedScopes.Contains(scope))
                            {
                                if (populatedClaims.ContainsKey(claimType))
                                {
                                    switch (scope)
                                    {
                                        // The verified flag is set to the string true whenever a
                                        // value exists; nothing here checks it.
                                        case "email":
                                            claims.Add(new Claim(claimType, populatedClaims[claimType]));
                                            claims.Add(new Claim("email_verified", "true"));
                                            break;
                                        case "phone":
                                            claims.Add(new Claim(claimType, populatedClaims[claimType]));
                                            claims.Add(new Claim("phone_number_verified", "true"));
                                            break;
                                        case "address":
                                            address.Add(claimType, populatedClaims[claimType]);
                                            break;
                                        default:
                                            claims.Add(new Claim(claimType, populatedClaims[claimType]));
                                            break;
                                    }
                                    populatedClaims.Remove(claimType);
                                }
                            }
                            else
                            {
                                populatedClaims.Remove(claimType);
                            }
                        }
                    }
                }
                
                // Two collected parts become one claim whose value is compact JSON keyed by claim
                // type, such as {"k1":"v1","k2":"v2"}.
                if (address.Count > 0)
                {
                    string jsonStr = JsonConvert.SerializeObject(address,Formatting.None);
                    claims.Add(new Claim("address", jsonStr));
                }
                
                
                if (populatedClaims.Count > 0) // anything left is a custom claimType, and custom custom claim types aren't bound to scopes
                {
                    claims.AddRange(from key in populatedClaims.Keys
                                    select new Claim(key, populatedClaims[key]));
                }
                
            }
            else
            {
                // With no scope list nothing is filtered: every populated profile claim is added,
                // standard or custom. No verified flags are created and no grouped address claim
                // is built.
                claims.AddRange(from key in populatedClaims.Keys
                                select new Claim(key, populatedClaims[key]));
            }
            
            // MUST have a 'sub' claim per spec
            if (claims.All(c => c.Type != "sub"))
                claims.Add(new Claim("sub", subject.UserID));

            Debug.Show(string.Format("[ClaimsService].[CreatePrincipal]: ClaimsPrincipal created with {0} claims", claims.Count));

            // A non-empty authentication type makes the identity report IsAuthenticated as true.
            ClaimsIdentity identity = new ClaimsIdentity(claims, "NorsaNoIdP");
            return new ClaimsPrincipal(identity);
        }

        /// <summary>
        /// For each ClaimElement that names a ProfileProperty, reads a value through
        /// Tools.GetCaseData and keys it by the element's Name, skipping blank values. Two elements
        /// with the same Name and non-blank values make ToDictionary throw ArgumentException.
        /// </summary>
        static Dictionary<string,string> RetrieveConfiguredProfileClaims(ContextUser subject, IEnumerable<ClaimElement> claims)
        {
            List<Claim> claimsList =
                claims.Where(ce => !string.IsNullOrWhiteSpace(ce.ProfileProperty))
                .Select(ce => new { ce, claimValue = Tools.GetCaseData(ce.ProfileProperty, subject.UserID, "", false, subject)})
                .Where(a => !string.IsNullOrWhiteSpace(a.claimValue))
                .Select(a => new Claim(a.ce.Name, a.claimValue))
                .ToList();

            return claimsList.ToDictionary(ce => ce.Type, ce => ce.Value);
        }



        /// <summary>
        /// Builds jti, client_id and one 'scope' claim per scope. It then adds sub, auth_time and
        /// idp from the principal built by CreatePrincipal, and that principal's amr claims when
        /// configured. With a null subject, only the client and scope claims are returned.
        /// </summary>
        internal List<Claim> ListAccessTokenClaims(string jti, ClaimsPrincipal subject, ClientElement client, IEnumerable<string> scopes, OpenIdConnectSection oidcConfiguration)
        {
            List<Claim> claims = new List<Claim>();
            claims.Add(new Claim("jti", jti));
            claims.Add(new Claim("client_id", client.Id));
            claims.AddRange(scopes.Select(scope => new Claim("scope", scope)));

            if (subject != null)
            {
                claims.AddRange(new List<Claim>()
                {
                    subject.FindFirst("sub"),
                    subject.FindFirst("auth_time"),
                    subject.FindFirst("idp")
                });

                if (oidcConfiguration.Claims.IncludeAuthenticationMethod)
                    claims.AddRange(subject.Claims.Where(c => c.Type == "amr"));
            }
            
            Debug.Show(String.Format("[ClaimsService].[ListAccessTokenClaims]: Created with {0} claims",claims.Count));
            return claims;
        }

        /// <summary>
        /// Returns a new list, so CreateIdentityToken can append jti, nonce and hashes without
        /// changing the principal.
        /// </summary>
        internal IEnumerable<Claim> ListIdentityTokenClaims(ClaimsPrincipal subject)
        {
            // Return all claims within the subject 
            return subject.Claims.ToList();

        }



    }
}

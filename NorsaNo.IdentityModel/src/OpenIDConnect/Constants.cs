/*
 * Holds the string literals and lookup tables used by the OpenID Connect code: error codes,
 * request parameter names, response types and modes, grant types, scopes, claim names and signing
 * algorithms. The tables built from them link these values. A response type picks a flow and a
 * scope requirement, a flow picks its allowed response modes, an error code picks an HTTP status,
 * and a scope picks the claims it releases. Response-type strings are matched as exact keys with
 * the default comparer, so the same words in another order, such as "id_token code", are a
 * different key and are not found.
 */
using System.Collections.Generic;

namespace NorsaNo.IdentityModel.OpenIDConnect
{
    internal class Constants
    {
        /// <summary>
        /// Cookie names. If either value changes, cookies already issued under the old name are no
        /// longer found by that name.
        /// </summary>
        internal const string OpCookieName = "sa_opathn";
        internal const string SessionCookieName = "sa_opsess";

        internal static class Errors
        {
            /// <summary>
            /// Error codes returned to clients. Every one of them is a key of
            /// ErrorStatusCodeMapping below, which gives its HTTP status.
            /// </summary>
            internal const string InvalidRequest = "invalid_request";
            internal const string InvalidClient = "invalid_client";
            internal const string InvalidGrant = "invalid_grant";
            internal const string UnauthorizedClient = "unauthorized_client";
            internal const string UnsupportedGrantType = "unsupported_grant_type";
            internal const string UnsupportedResponseType = "unsupported_response_type";
            internal const string InvalidScope = "invalid_scope";
            internal const string AccessDenied = "access_denied";
            internal const string ServerError = "server_error";
            internal const string InvalidToken = "invalid_token";
            internal const string InvalidLicense = "invalid_license";
        }

        internal static class AccessTokenTypes
        {
            internal const string Bearer = "Bearer";
            internal const string Mac = "Mac";
        }

        internal static class ResponseTypes
        {
            /// <summary>
            /// Each value is a space-separated mix of code, id_token and token. All seven are in
            /// SupportedResponseTypes and are keys of both ResponseTypeFlowMapping and
            /// ResponseTypeScopeRequirement.
            /// </summary>
            internal const string Code = "code";
            internal const string IdToken = "id_token";
            internal const string IdTokenToken = "id_token token";
            internal const string Token = "token";
            internal const string CodeIdToken = "code id_token";
            internal const string CodeIdTokenToken = "code id_token token";
            internal const string CodeToken = "code token";
        }

        internal static class ResponseModes
        {
            internal const string FormPost = "form_post";
            internal const string Fragment = "fragment";
            internal const string Query = "query";
        }

        internal static class GrantTypes
        {
            /// <summary>
            /// SupportedGrantTypes lists four of these five values; implicit is not among them.
            /// </summary>
            internal const string AuthorizationCode = "authorization_code";
            internal const string ClientCredentials = "client_credentials";
            internal const string Implicit = "implicit";
            internal const string Password = "password";
            internal const string RefreshToken = "refresh_token";
        }

        internal static class StandardScopes
        {
            internal const string OpenId = "openid";
            internal const string Profile = "profile";
            internal const string Email = "email";
            internal const string Address = "address";
            internal const string Phone = "phone";
            internal const string OfflineAccess = "offline_access";

        }

        internal static class RealmConfig
        {
            /// <summary>
            /// Computed once, when RealmConfig is first touched, from Tools.GetRealmNumber. For a
            /// realm number of 3 the name is "NorsaNo3". The field is static but not readonly, so
            /// it can be reassigned at run time.
            /// </summary>
            internal static string RealmName = string.Format("NorsaNo{0}", MFA.Utilities.Tools.GetRealmNumber());
        }

        internal static class RequestParameters
        {
            internal const string AccessToken = "access_token";
            internal const string AcrValues = "acr_values";
            internal const string Assertion = "assertion";
            internal const string ClientID = "client_id";
            internal const string ClientSecret = "client_secret";
            internal const string Code = "code";
            internal const string Display = "display";
            internal const string GrantType = "grant_type";
            internal const string IdTokenHint = "id_token_hint";
            internal const string LoginHint = "login_hint";
            internal const string MaxAge = "max_age";
            internal const string Nonce = "nonce";
            internal const string Password = "password";
            internal const string Prompt = "prompt";
            internal const string RedirectUri = "redirect_uri";
            internal const string PostLogoutRedirectUri = "post_logout_redirect_uri";
            internal const string RefreshToken = "refresh_token";
            internal const string ResponseMode = "response_mode";
            internal const string ResponseType = "response_type";
            internal const string Scope = "scope";
            internal const string State = "state";
            internal const string Token = "token";
            internal const string TokenTypeHint = "token_type_hint";
            internal const string UiLocales = "ui_locales";
            internal const string Username = "username";
        }

        internal static class ClaimTypes
        {
            /// <summary>
            /// Claim names. The first group, with the address parts below it, is released to
            /// clients by scope through ScopeToClaimsMapping. The group from sub to jti names
            /// claims carried in the tokens themselves; JwtValidator reads client_id from an access
            /// token to find its client.
            /// </summary>
            internal const string Name = "name";
            internal const string GivenName = "given_name";
            internal const string FamilyName = "family_name";
            internal const string MiddleName = "middle_name";
            internal const string NickName = "nickname";
            internal const string PreferredUserName = "preferred_username";
            internal const string Profile = "profile";
            internal const string Picture = "picture";
            internal const string WebSite = "website";
            internal const string Email = "email";
            internal const string EmailVerified = "email_verified";
            internal const string Gender = "gender";
            internal const string BirthDate = "birthdate";
            internal const string ZoneInfo = "zoneinfo";
            internal const string Locale = "locale";
            internal const string PhoneNumber = "phone_number";
            internal const string PhoneNumberVerified = "phone_number_verified";
            internal const string Address = "address";
            internal const string UpdatedAt = "updated_at";

            /// <summary>
            /// Parts of the address claim. The address scope releases them together with address
            /// itself.
            /// </summary>
            internal const string StreetAddress = "street_address";
            internal const string Locality = "locality";
            internal const string Region = "region";
            internal const string PostalCode = "postal_code";
            internal const string Country = "country";

            internal const string Subject = "sub";
            internal const string Issuer = "iss";
            internal const string Audience = "aud";
            internal const string Expiration = "exp";
            internal const string IssuedAt = "iat";
            internal const string AuthenticationTime = "auth_time";
            internal const string Nonce = "nonce";
            internal const string AuthenticationContextClassReference = "acr";
            internal const string AuthenticationMethod = "amr";
            internal const string AuthorizedParty = "azp";
            internal const string NotBefore = "nbf";
            internal const string AccessTokenHash = "at_hash";
            internal const string AuthorizationCodeHash = "c_hash";
            internal const string ClientId = "client_id";
            internal const string Scope = "scope";
            internal const string Id = "id";
            internal const string Secret = "secret";
            internal const string IdentityProvider = "idp";
            internal const string JwtId = "jti";
        }

        internal static class SigningAlgorithms
        {
            /// <summary>
            /// With HS256, JwtValidator verifies signatures with the client secret. RS256, and any
            /// other value, makes it use the realm's signing certificate.
            /// </summary>
            internal const string HS256 = "HS256";
            internal const string RS256 = "RS256";
        }

        /// <summary>
        /// Response types that contain code. AuthorizationCodeResponseTypes holds the same four
        /// values as a List instead of a HashSet.
        /// </summary>
        internal static readonly HashSet<string> AuthCodeResponseTypes = new HashSet<string> { ResponseTypes.Code, ResponseTypes.CodeIdToken, ResponseTypes.CodeIdTokenToken, ResponseTypes.CodeToken };

        /// <summary>
        /// Response types that contain token, so an access token comes straight back in the
        /// authorization response.
        /// </summary>
        internal static readonly HashSet<string> AccessTokenResponseTypes = new HashSet<string> { ResponseTypes.CodeIdTokenToken, ResponseTypes.CodeToken, ResponseTypes.IdTokenToken, ResponseTypes.Token };

        /// <summary>
        /// Response types that contain id_token, so an ID token comes back in the authorization
        /// response.
        /// </summary>
        internal static readonly HashSet<string> IdTokenResponseTypes = new HashSet<string> { ResponseTypes.CodeIdToken, ResponseTypes.CodeIdTokenToken, ResponseTypes.IdToken, ResponseTypes.IdTokenToken };
        /// <summary>
        /// The only two algorithms GetSecurityKey tells apart.
        /// </summary>
        internal static readonly List<string> SupportedSigningAlgorithms = new List<string> { SigningAlgorithms.HS256, SigningAlgorithms.RS256 };
        internal static readonly List<string> SupportedResponseModes = new List<string> { ResponseModes.FormPost, ResponseModes.Fragment, ResponseModes.Query };
        internal static readonly List<string> SupportedResponseTypes = new List<string> { ResponseTypes.Code, ResponseTypes.Token, ResponseTypes.IdToken, ResponseTypes.IdTokenToken, ResponseTypes.CodeIdToken, ResponseTypes.CodeToken, ResponseTypes.CodeIdTokenToken };
        internal static readonly List<string> AuthorizationCodeResponseTypes = new List<string> { ResponseTypes.Code, ResponseTypes.CodeIdToken, ResponseTypes.CodeToken, ResponseTypes.CodeIdTokenToken };
        /// <summary>
        /// client_credentials, password and refresh_token are listed alongside authorization_code.
        /// Implicit is absent even though GrantTypes defines it.
        /// </summary>
        internal static readonly List<string> SupportedGrantTypes = new List<string> { GrantTypes.AuthorizationCode, GrantTypes.ClientCredentials, GrantTypes.Password, GrantTypes.RefreshToken };

        /// <summary>
        /// HTTP status for each error code. Only invalid_client and unauthorized_client map to 401;
        /// every other listed error, server_error included, maps to 400, and the empty key maps to
        /// 200. A code that is not in the table makes the indexer throw KeyNotFoundException.
        /// </summary>
        internal static readonly Dictionary<string, int> ErrorStatusCodeMapping = new Dictionary<string, int>() 
        { 
            { Errors.InvalidRequest, 400 }, 
            { Errors.InvalidClient, 401 }, 
            { Errors.InvalidGrant, 400 },
            { Errors.InvalidScope, 400 }, 
            { Errors.InvalidToken, 400 }, 
            { Errors.UnauthorizedClient, 401 }, 
            { Errors.UnsupportedGrantType, 400 }, 
            { Errors.UnsupportedResponseType, 400 }, 
            { Errors.AccessDenied, 400 }, 
            { Errors.ServerError, 400 },
            { Errors.InvalidLicense, 400 },
            { string.Empty, 200 } 
        }; // 200 = default condition

        internal static class FormPostLiterals
        {
            /// <summary>
            /// InputField takes a field name ({0}) and a value ({1}). FormBody takes the action URL
            /// ({0}) and the joined input fields ({1}), and posts the form as soon as the page
            /// loads. Both strings go through string.Format, so any literal brace added to them
            /// must be doubled.
            /// </summary>
            internal const string InputField = "<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />";
            internal const string FormBody = "<html><body onload=\"javascript:document.forms[0].submit()\"><form method=\"post\" action=\"{0}\">{1}</form></body></html>";
        }

        /// <summary>
        /// Picks the flow from the response type. Code alone is the authorization code flow,
        /// id_token and/or token without code is implicit, and code combined with id_token or token
        /// is hybrid.
        /// </summary>
        internal static readonly Dictionary<string, Flows> ResponseTypeFlowMapping = new Dictionary<string, Flows>()
        {
            { ResponseTypes.Code, Flows.AuthorizationCode },
            { ResponseTypes.Token, Flows.Implicit },
            { ResponseTypes.IdToken, Flows.Implicit },
            { ResponseTypes.IdTokenToken, Flows.Implicit },
            { ResponseTypes.CodeIdToken, Flows.Hybrid },
            { ResponseTypes.CodeToken, Flows.Hybrid },
            { ResponseTypes.CodeIdTokenToken, Flows.Hybrid }
        };

        /// <summary>
        /// Used by ScopeValidator.CrossCheckScopesWithResponseType. Code needs nothing. Token needs
        /// a resource scope and no identity scope. Id_token needs an identity scope and no resource
        /// scope. Every other combination needs at least one identity scope. For example, id_token
        /// with the scopes openid and an API scope fails, because the API scope counts as a
        /// resource scope.
        /// </summary>
        internal static readonly Dictionary<string, ScopeRequirement> ResponseTypeScopeRequirement = new Dictionary<string, ScopeRequirement>()
        {
            { ResponseTypes.Code, ScopeRequirement.None },
            { ResponseTypes.Token, ScopeRequirement.ResourceOnly },
            { ResponseTypes.IdToken, ScopeRequirement.IdentityOnly },
            { ResponseTypes.IdTokenToken, ScopeRequirement.Identity },
            { ResponseTypes.CodeIdToken, ScopeRequirement.Identity },
            { ResponseTypes.CodeToken, ScopeRequirement.Identity },
            { ResponseTypes.CodeIdTokenToken, ScopeRequirement.Identity }
        };

        /// <summary>
        /// Response modes allowed for each flow: query only for the authorization code flow,
        /// fragment only for implicit and hybrid, and form_post for all three.
        /// </summary>
        internal static readonly Dictionary<Flows, IEnumerable<string>> AllowedResponseModesForFlow = new Dictionary<Flows, IEnumerable<string>>()
        {
            { Flows.AuthorizationCode,  new string[] { ResponseModes.Query, ResponseModes.FormPost } },
            { Flows.Implicit,           new string[] { ResponseModes.Fragment, ResponseModes.FormPost } },
            { Flows.Hybrid,             new string[] { ResponseModes.Fragment, ResponseModes.FormPost } }
        };

        internal static readonly List<Flows> SupportedFlows = new List<Flows> { Flows.AuthorizationCode, Flows.Implicit, Flows.Hybrid };

        /// <summary>
        /// ScopeValidator uses membership in this list to tell identity scopes from resource
        /// scopes. Offline_access is included, so it counts as an identity scope.
        /// </summary>
        internal static readonly List<string> StandardScopeList = new List<string> { StandardScopes.OpenId, StandardScopes.Profile, StandardScopes.Address, StandardScopes.Email, StandardScopes.Phone, StandardScopes.OfflineAccess };

        /// <summary>
        /// Ways a client can authenticate with its secret: in the request body (post) or in an HTTP
        /// Basic header (basic).
        /// </summary>
        internal static readonly List<string> SupportedTokenAuthMethods = new List<string> { "client_secret_post", "client_secret_basic" };
        /// <summary>
        /// Claims released for each scope. Profile releases 14, address 6, email and phone 2 each,
        /// and openid only sub. Offline_access has no entry, so reading it through the indexer
        /// throws instead of yielding no claims.
        /// </summary>
        internal static readonly Dictionary<string, IEnumerable<string>> ScopeToClaimsMapping = new Dictionary<string, IEnumerable<string>>()
        {
            { StandardScopes.Profile, new string[] 
                { 
                    Constants.ClaimTypes.Name, 
                    Constants.ClaimTypes.FamilyName,
                    Constants.ClaimTypes.GivenName,
                    Constants.ClaimTypes.MiddleName,
                    Constants.ClaimTypes.NickName,
                    Constants.ClaimTypes.PreferredUserName,
                    Constants.ClaimTypes.Profile,
                    Constants.ClaimTypes.Picture,
                    Constants.ClaimTypes.WebSite,
                    Constants.ClaimTypes.Gender,
                    Constants.ClaimTypes.BirthDate,
                    Constants.ClaimTypes.ZoneInfo,
                    Constants.ClaimTypes.Locale,
                    Constants.ClaimTypes.UpdatedAt
                } 
            },
            { StandardScopes.Email, new string[] { Constants.ClaimTypes.Email, Constants.ClaimTypes.EmailVerified } },
            { StandardScopes.Address, new string[] { 
                    Constants.ClaimTypes.Address,
                    Constants.ClaimTypes.StreetAddress,
                    Constants.ClaimTypes.Locality,
                    Constants.ClaimTypes.Region,
                    Constants.ClaimTypes.PostalCode,
                    Constants.ClaimTypes.Country
                } 
            },
            { StandardScopes.Phone, new string[] { Constants.ClaimTypes.PhoneNumber, Constants.ClaimTypes.PhoneNumberVerified } },
            { StandardScopes.OpenId, new string[] { Constants.ClaimTypes.Subject } }

        };
    }
}

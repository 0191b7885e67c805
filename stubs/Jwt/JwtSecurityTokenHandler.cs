// Stand-in for JwtSecurityTokenHandler of the System.IdentityModel.Tokens.Jwt 4.x package: writes
// HS256 tokens and validates HS256 and RS256 tokens (signature through jose-jwt, then issuer,
// audience and lifetime as the TokenValidationParameters ask). Only the members the identity
// provider calls.
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Jose;

namespace System.IdentityModel.Tokens
{
    public class JwtSecurityTokenHandler : SecurityTokenHandler
    {
        private const string HmacSha256 = "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256";

        /// <summary>
        /// The package's default clock skew for the lifetime check.
        /// </summary>
        private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

        static JwtSecurityTokenHandler()
        {
            // Empty in this stub, so inbound claim types stay as written; the package starts it
            // with a default map of short JWT names to URIs.
            InboundClaimTypeMap = new Dictionary<string, string>();
        }

        /// <summary>
        /// Claim types renamed when a token is validated (short name to claim type).
        /// </summary>
        public static IDictionary<string, string> InboundClaimTypeMap { get; set; }

        public override Type TokenType
        {
            get { return typeof(JwtSecurityToken); }
        }

        public override string[] GetTokenTypeIdentifiers()
        {
            return new[] { "urn:ietf:params:oauth:token-type:jwt", "JWT" };
        }

        public override string WriteToken(SecurityToken token)
        {
            var jwt = (JwtSecurityToken)token;
            var key = jwt.SigningCredentials.SigningKey as InMemorySymmetricSecurityKey;
            // Only HS256 with a symmetric key is written here; the package's handler also signs
            // with RSA keys.
            if (key == null || jwt.SigningCredentials.SignatureAlgorithm != HmacSha256)
                throw new NotSupportedException("Only HS256 tokens with a symmetric key are written.");
            return JWT.Encode(jwt.Payload.SerializeToJson(), key.GetSymmetricKey(), JwsAlgorithm.HS256, new Dictionary<string, object> { { "typ", "JWT" } });
        }

        public virtual ClaimsPrincipal ValidateToken(string securityToken, TokenValidationParameters validationParameters, out SecurityToken validatedToken)
        {
            var symmetricKey = validationParameters.IssuerSigningKey as InMemorySymmetricSecurityKey;
            var certificateKey = validationParameters.IssuerSigningKey as X509SecurityKey;
            // The algorithm follows the key type here; the package's handler takes it from the
            // token header's alg.
            if (symmetricKey != null)
                JWT.Decode(securityToken, symmetricKey.GetSymmetricKey(), JwsAlgorithm.HS256);
            else if (certificateKey != null)
                JWT.Decode(securityToken, certificateKey.Certificate.PublicKey.Key, JwsAlgorithm.RS256);
            else
                throw new SecurityTokenValidationException("No key to check the signature with.");

            var jwt = new JwtSecurityToken(securityToken);
            var issuer = jwt.Claims.Where(c => c.Type == "iss").Select(c => c.Value).FirstOrDefault();
            if (validationParameters.ValidateIssuer && issuer != validationParameters.ValidIssuer)
                throw new SecurityTokenValidationException("The issuer '" + issuer + "' is not valid.");
            if (validationParameters.ValidateAudience && !jwt.Audiences.Contains(validationParameters.ValidAudience))
                throw new SecurityTokenValidationException("The audience is not valid.");
            if (validationParameters.ValidateLifetime)
            {
                if (jwt.ValidTo == DateTime.MaxValue)
                    throw new SecurityTokenValidationException("The token has no expiration time.");
                if (jwt.ValidFrom > DateTime.UtcNow + ClockSkew)
                    throw new SecurityTokenNotYetValidException("The token is not valid before " + jwt.ValidFrom.ToString("u") + ".");
                if (jwt.ValidTo < DateTime.UtcNow - ClockSkew)
                    throw new SecurityTokenExpiredException("The token expired at " + jwt.ValidTo.ToString("u") + ".");
            }

            validatedToken = jwt;
            var claims = jwt.Claims.Select(c => InboundClaimTypeMap.ContainsKey(c.Type) ? new Claim(InboundClaimTypeMap[c.Type], c.Value) : c);
            return new ClaimsPrincipal(new ClaimsIdentity(claims, "Federation"));
        }
    }
}

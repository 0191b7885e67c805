// Stand-in for TokenValidationParameters of the System.IdentityModel.Tokens.Jwt 4.x package: what
// JwtSecurityTokenHandler.ValidateToken checks. Only the members the identity provider sets.
namespace System.IdentityModel.Tokens
{
    public class TokenValidationParameters
    {
        public TokenValidationParameters()
        {
            ValidateIssuer = true;
            ValidateAudience = true;
            ValidateLifetime = true;
        }

        public string ValidIssuer { get; set; }

        public string ValidAudience { get; set; }

        public bool ValidateIssuer { get; set; }

        public bool ValidateAudience { get; set; }

        public bool ValidateLifetime { get; set; }

        /// <summary>
        /// A symmetric key (HS256) or an X509SecurityKey (RS256).
        /// </summary>
        public SecurityKey IssuerSigningKey { get; set; }
    }
}

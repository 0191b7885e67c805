// Stand-in for JwtSecurityToken of the System.IdentityModel.Tokens.Jwt 4.x package: a JSON web
// token, made from its parts to be signed, or read from its compact form (header.payload.signature)
// without checking it. Only the members the identity provider calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Claims;
using System.Text;

namespace System.IdentityModel.Tokens
{
    public class JwtSecurityToken : SecurityToken
    {
        public JwtSecurityToken(string jwtEncodedString)
        {
            var parts = jwtEncodedString.Split('.');
            if (parts.Length != 3)
                throw new ArgumentException("The token is not a JSON web signature in compact form.", "jwtEncodedString");
            // Only the payload is read in this stub; the package's token also keeps the decoded
            // header, the raw parts and the signature.
            Payload = new JwtPayload(Encoding.UTF8.GetString(Jose.Base64Url.Decode(parts[1])));
        }

        public JwtSecurityToken(string issuer, string audience, IEnumerable<Claim> claims, DateTime? notBefore, DateTime? expires, SigningCredentials signingCredentials)
        {
            Payload = new JwtPayload(issuer, audience, claims, notBefore, expires);
            SigningCredentials = signingCredentials;
        }

        public JwtPayload Payload { get; private set; }

        public SigningCredentials SigningCredentials { get; private set; }

        public IEnumerable<string> Audiences
        {
            get { return Claims.Where(c => c.Type == "aud").Select(c => c.Value); }
        }

        public IEnumerable<Claim> Claims
        {
            get { return Payload.Claims; }
        }

        public override string Id
        {
            get { return Claims.Where(c => c.Type == "jti").Select(c => c.Value).FirstOrDefault() ?? string.Empty; }
        }

        public override ReadOnlyCollection<SecurityKey> SecurityKeys
        {
            get { return new ReadOnlyCollection<SecurityKey>(new List<SecurityKey>()); }
        }

        public override DateTime ValidFrom
        {
            get { return Payload.Time("nbf") ?? DateTime.MinValue; }
        }

        public override DateTime ValidTo
        {
            get { return Payload.Time("exp") ?? DateTime.MaxValue; }
        }
    }
}

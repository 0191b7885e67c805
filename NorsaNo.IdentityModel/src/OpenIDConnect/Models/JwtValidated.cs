/*
 * Carries the result of validating a JWT: the parsed token, its claims, the matched client, and an
 * error flag with a message.
 */
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using System.Security.Claims;

namespace NorsaNo.IdentityModel.OpenIDConnect.Models
{
    public class JwtValidated
    {
        public IEnumerable<Claim> Claims { get; set; }
        public bool IsError { get; set; }
        public string Error { get; set; }
        public JwtSecurityToken JwtToken { get; set; }
        public ClientElement Client { get; set; }
    }
}

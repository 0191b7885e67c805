// Stand-in for X509SecurityKey of the System.IdentityModel.Tokens.Jwt 4.x package: the key of a
// certificate, whose public key checks RS256 signatures.
using System.Security.Cryptography.X509Certificates;

namespace System.IdentityModel.Tokens
{
    public class X509SecurityKey : X509AsymmetricSecurityKey
    {
        public X509SecurityKey(X509Certificate2 certificate)
            : base(certificate)
        {
            Certificate = certificate;
        }

        public X509Certificate2 Certificate { get; private set; }
    }
}

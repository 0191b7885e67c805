/*
 * Sets up the security token service options from SASetting values: the service type, issuer name,
 * token lifetimes, clock skew, a signing credential over the server signing certificate, audience
 * checking turned off, and two token handlers.
 */
using System;
using System.IdentityModel.Configuration;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.WSTrust
{
    public class SASecurityTokenServiceConfiguration : SecurityTokenServiceConfiguration
    {
        public SASecurityTokenServiceConfiguration()
        {
            try { 
                SecurityTokenService = typeof(WSTrustSecurityTokenService);
                this.TokenIssuerName = SASetting.SAMLTokenIssuer;
                Debug.Show($"[SaSecurityTokenServiceConfiguration].[SaSecurityTokenServiceConfiguration]: STS TokenIssuerName = {TokenIssuerName}");
                this.DefaultTokenLifetime = SASetting.SAMLTokenLifeTimeInHour;
                this.MaximumTokenLifetime = SASetting.SAMLTokenMaxTimeInHour;
                this.MaxClockSkew = SASetting.MaxClockSkew;

                // Only the value SHA1, in any letter case, selects RSA-SHA1 with a SHA1 digest;
                // any other value, empty included, falls through to RSA-SHA256.
                if (string.Compare(SASetting.WSFederationSigningAlgo, "SHA1", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    this.SigningCredentials = new X509SigningCredentials(SASetting.ServerSigningCertificate, @"http://www.w3.org/2000/09/xmldsig#rsa-sha1", @"http://www.w3.org/2000/09/xmldsig#sha1");
                }
                else
                {
                    this.SigningCredentials = new X509SigningCredentials(SASetting.ServerSigningCertificate, @"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", @"http://www.w3.org/2001/04/xmlenc#sha256");
                }

                // Never turns off audience URI checks on the tokens this service reads.
                AudienceRestriction.AudienceMode = AudienceUriMode.Never;
                // AddOrReplace swaps out any handler already registered for the same token type.
                SecurityTokenHandlers.AddOrReplace(new WSTrustUserNameSecurityTokenHandler());
                SecurityTokenHandlers.AddOrReplace(new WSTrustSAML11TokenHandler());
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the object still finishes construction with
                // whatever was set before the throw.
                Debug.Show($"[SaSecurityTokenServiceConfiguration].[SaSecurityTokenServiceConfiguration]: Error {ex.ToString()}");
            }
        }
    }
}

/*
 * Builds the per-request token service configuration from SASetting: issuer name, default and
 * maximum token lifetime, signing credentials on the server certificate, no audience restriction,
 * and custom SAML 1.1 and 2.0 token handlers.
 */
namespace NorsaNo.IdentityModel.WSFederation
{
    using System;
    using System.IdentityModel;
    using System.IdentityModel.Configuration;
    using System.IdentityModel.Selectors;
    using System.IdentityModel.Tokens;
    using System.Security.Cryptography.X509Certificates;

    using MFA.Utilities;

    // Modeled after <a href="https://msdn.microsoft.com/en-us/library/ee517271.aspx">SecurityTokenServiceConfiguration Class</a>
    public class WSFedSecurityTokenServiceConfiguration : SecurityTokenServiceConfiguration
    {
        public WSFedSecurityTokenServiceConfiguration( string requestRealm )
        {
            try
            {
                TokenIssuerName = SASetting.SAMLTokenIssuer;
                DefaultTokenLifetime = SASetting.SAMLTokenLifeTimeInHour;
                MaximumTokenLifetime = SASetting.SAMLTokenMaxTimeInHour;

                                // Only "SHA1", in any letter case, selects RSA-SHA1. Any other
                                // value, including null or empty, gives RSA-SHA256 with a SHA-256
                                // digest.
                                if (string.Compare(SASetting.WSFederationSigningAlgo, "SHA1", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    // SHA 1
                    SigningCredentials = new X509SigningCredentials(SASetting.ServerSigningCertificate,
                        "http://www.w3.org/2000/09/xmldsig#rsa-sha1",
                        "http://www.w3.org/2000/09/xmldsig#sha1");
                }
                else
                {
                                        // Default to SHA-256 Sig and Digest
                                        SigningCredentials = new X509SigningCredentials(SASetting.ServerSigningCertificate,
                                                "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256",
                                                "http://www.w3.org/2001/04/xmlenc#sha256");
                                }
                

                // Never include audience restriction clause
                this.AudienceRestriction.AudienceMode = AudienceUriMode.Never;

                // AddOrReplace swaps out the framework's default handlers for the same token
                // types, so issued SAML 1.1 tokens go through WSFedSAML11TokenHandler.
                this.SecurityTokenHandlers.AddOrReplace(new WSFedSAML11TokenHandler());
                this.SecurityTokenHandlers.AddOrReplace(new WSFedSAML2TokenHandler());
            }
            catch (Exception exp)
            {
                // Errors are only logged, and the constructor still returns. Settings assigned
                // before the failure stay and later steps are skipped, so a failing certificate
                // lookup leaves the default handlers in place.
                Debug.Show(string.Format("[WSFedSecurityTokenServiceConfiguration].[WSFedSecurityTokenServiceConfiguration]: Error {0}", exp.ToString()));
            }
        }
    }
}

/*
 * Issues SAML 1.1 tokens whose authentication statement always names the password method and the
 * current local time, and for which no token reference is created.
 */
namespace NorsaNo.IdentityModel.WSFederation
{
    using System;
    using System.IdentityModel.Tokens;
    using System.Security.Claims;

    using MFA.Utilities;

    class WSFedSAML11TokenHandler : SamlSecurityTokenHandler
    {
        protected override SamlAuthenticationStatement CreateAuthenticationStatement(SamlSubject samlSubject, AuthenticationInformation authInfo, SecurityTokenDescriptor tokenDescriptor)
        {
            Debug.Show("[WSFedSAML11TokenHandler].[CreateAuthenticationStatement]: Method begin.");
            // Without authentication information, the statement omits the client DNS name and
            // address. Otherwise both are copied from authInfo.
            if (authInfo == null)
            {
                return new SamlAuthenticationStatement(
                samlSubject,
                DenormalizeAuthenticationType("urn:oasis:names:tc:SAML:1.0:am:password"),
                DateTime.Now,
                null,
                null,
                null);
            }

            Debug.Show(string.Format("[WSFedSAML11TokenHandler].[CreateAuthenticationStatement]: Auth Info. DNS Name = {0}, Address = {1}",
                    authInfo.DnsName,
                    authInfo.Address));
            return new SamlAuthenticationStatement(
            samlSubject,
            DenormalizeAuthenticationType("urn:oasis:names:tc:SAML:1.0:am:password"),
            DateTime.Now,
            authInfo.DnsName,
            authInfo.Address,
            null);
        }

        /// <summary>
        /// Returning null means no key identifier clause is produced, so the issued response has no
        /// attached or unattached reference to the token.
        /// </summary>
        public override SecurityKeyIdentifierClause CreateSecurityTokenReference(SecurityToken token, bool attached)
        {
            return null;
        }
    }
}

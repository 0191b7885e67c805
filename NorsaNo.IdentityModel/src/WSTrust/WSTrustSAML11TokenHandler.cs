/*
 * Builds the SAML 1.1 authentication statement for issued tokens. The statement always names the
 * password authentication method and is stamped with the local current time, not UTC. When
 * authentication details are present, their DNS name and address become the statement's subject
 * locality.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Claims;
using NorsaNo.Foundation;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.WSTrust
{
    class WSTrustSAML11TokenHandler : SamlSecurityTokenHandler
    {
        protected override SamlAuthenticationStatement CreateAuthenticationStatement(SamlSubject samlSubject, AuthenticationInformation authInfo, SecurityTokenDescriptor tokenDescriptor)
        {
            Debug.Show("[WSTrustSAML11TokenHandler].[CreateAuthenticationStatement]: Adding authentication statement.");
            if (authInfo == null)
            {
                // Without authentication details the DNS name and address are left null.
                return new SamlAuthenticationStatement(samlSubject, DenormalizeAuthenticationType("urn:oasis:names:tc:SAML:1.0:am:password"), DateTime.Now, null, null, null);
            }
			Debug.Show($"[WSTrustSAML11TokenHandler].[CreateAuthenticationStatement]: Auth Info. DNS Name = {authInfo.DnsName}, Address = {authInfo.Address}");
			return new SamlAuthenticationStatement(samlSubject, DenormalizeAuthenticationType("urn:oasis:names:tc:SAML:1.0:am:password"), DateTime.Now, authInfo.DnsName, authInfo.Address, null);
        }
    }
}

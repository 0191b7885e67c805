/*
 * Token issuer used for WS-Federation passive sign-in. The framework calls GetScope to decide
 * where and how the token is sent, GetIssuerName to name the issuer and GetOutputClaimsIdentity
 * for the claims. All three are derived from SASetting and the caller's identity name.
 */
namespace NorsaNo.IdentityModel.WSFederation
{
    using System;
    using System.Linq;
    using System.IdentityModel;
    using System.IdentityModel.Tokens;
    using System.IdentityModel.Protocols.WSTrust;
    using System.IdentityModel.Selectors;
    using System.Security.Claims;
    using System.Security.Cryptography.X509Certificates;
    using System.IdentityModel.Configuration;

    using MFA.Utilities;

    class WSFedSecurityTokenService : SecurityTokenService
    {
        public WSFedSecurityTokenService(SecurityTokenServiceConfiguration config) : base(config) { }

        protected override string GetIssuerName()
        {
            // The identity name is treated as a UPN. Its suffix selects a per-domain issuer, with
            // SAMLTokenIssuer as the fallback when the lookup gives nothing.
            string upn = this.Principal.Identity.Name;
            Debug.Show(string.Format("[WSFedSecurityTokenService].[GetIssuerName] Attempting issuer lookup for {0}", upn));
            string issuer = SASetting.GetIssuerFromUpnSuffix(upn);

            if (issuer.IsNullOrEmpty())
            {
                issuer = SASetting.SAMLTokenIssuer;
            }
            Debug.Show(string.Format("[WSFedSecurityTokenService].[GetIssuerName] Using issuer - {0}", issuer));
            return issuer;
        }

        protected override Scope GetScope(ClaimsPrincipal principal, RequestSecurityToken request)
        {
            Debug.Show("[WSFedSecurityTokenService].[GetScope] Method begin");
            // Get a scope in regards to the requestor that is the relaying Party
            Scope scope = new Scope(request.AppliesTo.Uri.OriginalString, SecurityTokenServiceConfiguration.SigningCredentials);

            scope.TokenEncryptionRequired = false;
            // The token goes only to the configured relying party: a reply address of the request
            // counts when it is the configured one, the realm when it is the configured audience.
            if (request.ReplyTo.IsNotNullOrEmpty() && string.Equals(request.ReplyTo, SASetting.SAMLWSReplyUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                Debug.Show(string.Format("[WSFedSecurityTokenService].[GetScope] Request's reply to address {0}", request.ReplyTo));
                scope.ReplyToAddress = request.ReplyTo;
            }
            else if (SASetting.SAMLWSReplyUrl.IsNotNullOrEmpty())
            {
                Debug.Show(string.Format("[WSFedSecurityTokenService].[GetScope] SA configured reply to address {0}", SASetting.SAMLWSReplyUrl));
                scope.ReplyToAddress = SASetting.SAMLWSReplyUrl;
            }
            else if (string.Equals(request.AppliesTo.Uri.OriginalString, SASetting.SAMLAudience, StringComparison.InvariantCultureIgnoreCase))
            {
                Debug.Show(string.Format("[WSFedSecurityTokenService].[GetScope] No configured reply address, Reply address taken from AppliesTo address: {0}", request.AppliesTo.Uri.ToString()));
                scope.ReplyToAddress = request.AppliesTo.Uri.ToString();
            }

            // Encryption uses the server signing certificate and also requires symmetric key
            // encryption. Otherwise both flags are cleared.
            if (SASetting.EncryptSamlPayload)
            {
                scope.EncryptingCredentials = new X509EncryptingCredentials(SASetting.ServerSigningCertificate);
                scope.TokenEncryptionRequired = true;
                scope.SymmetricKeyEncryptionRequired = true;
            }
            else
            {
                scope.TokenEncryptionRequired = false;
                scope.SymmetricKeyEncryptionRequired = false;
            }

            return scope;
        }

        protected override ClaimsIdentity GetOutputClaimsIdentity(ClaimsPrincipal principal, RequestSecurityToken request, Scope scope)
        {
            Debug.Show("[WSFedSecurityTokenService].[GetOutputClaimsIdentity] Method begin");

            // Claims come only from SASetting for this user name, and the request and scope don't
            // affect them.
            string userName = principal.Identity.Name;

            return SASetting.GetClaimsIdentity(userName);
        }
    }
}

/*
 * Uses the framework's SAML 2.0 token handler behavior unchanged.
 */
namespace NorsaNo.IdentityModel.WSFederation
{
    using System.IdentityModel.Tokens;

    class WSFedSAML2TokenHandler : Saml2SecurityTokenHandler
    {
    }

}

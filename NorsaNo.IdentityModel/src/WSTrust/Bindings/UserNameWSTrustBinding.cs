/*
 * Puts a user name and password either in the message or in HTTP authentication. The credential
 * type given to the constructor matters only in Transport mode, where the base class applies it to
 * the HTTPS transport.
 */
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace NorsaNo.IdentityModel.WSTrust.Bindings
{
    /// <summary>
    /// User name and password: in the message (Message, TransportWithMessageCredential), or as HTTP
    /// authentication of the given kind (Transport).
    /// </summary>
    public class UserNameWSTrustBinding : WSTrustBindingBase
    {
        private readonly HttpClientCredentialType _clientCredentialType;

        public UserNameWSTrustBinding(SecurityMode securityMode, HttpClientCredentialType clientCredentialType)
            : base(securityMode)
        {
            _clientCredentialType = clientCredentialType;
        }

        protected override void ApplyTransportSecurity(HttpTransportBindingElement transport)
        {
            // Basic maps to Basic and Digest to Digest. Any other credential type, such as None,
            // Ntlm or Windows, falls through to Negotiate.
            transport.AuthenticationScheme = _clientCredentialType == HttpClientCredentialType.Basic ? AuthenticationSchemes.Basic
                : _clientCredentialType == HttpClientCredentialType.Digest ? AuthenticationSchemes.Digest
                : AuthenticationSchemes.Negotiate;
        }

        protected override SecurityBindingElement CreateSecurityBindingElement()
        {
            if (SecurityMode.Message == SecurityMode)
            {
                // In Message mode the service certificate protects the credentials over plain
                // HTTP.
                return SecurityBindingElement.CreateUserNameForCertificateBindingElement();
            }
            else if (SecurityMode.TransportWithMessageCredential == SecurityMode)
            {
                return SecurityBindingElement.CreateUserNameOverTransportBindingElement();
            }
            // Transport mode carries the credentials in HTTP instead, so there is no element to
            // build here.
            return null;
        }
    }
}

/*
 * Builds Windows authentication for the binding. Message mode runs SSPI negotiation over HTTP, and
 * TransportWithMessageCredential runs the same negotiation over HTTPS. Transport mode leaves
 * negotiation to HTTP Negotiate on HTTPS.
 */
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace NorsaNo.IdentityModel.WSTrust.Bindings
{
    /// <summary>
    /// Windows authentication: SSPI negotiation in the message, or HTTP Negotiate (Transport).
    /// </summary>
    public class WindowsWSTrustBinding : WSTrustBindingBase
    {
        public WindowsWSTrustBinding(SecurityMode securityMode)
            : base(securityMode)
        {
        }

        protected override void ApplyTransportSecurity(HttpTransportBindingElement transport)
        {
            transport.AuthenticationScheme = AuthenticationSchemes.Negotiate;
        }

        protected override SecurityBindingElement CreateSecurityBindingElement()
        {
            if (SecurityMode.Message == SecurityMode)
            {
                // The true argument asks WCF to support cancelling the negotiated security
                // context.
                return SecurityBindingElement.CreateSspiNegotiationBindingElement(true);
            }
            else if (SecurityMode.TransportWithMessageCredential == SecurityMode)
            {
                return SecurityBindingElement.CreateSspiNegotiationOverTransportBindingElement(true);
            }
            // No element in Transport mode, which the base class never requests.
            return null;
        }
    }
}

/*
 * Turns the security mode into Kerberos settings. In Message and TransportWithMessageCredential
 * modes the ticket travels in the message. In Transport mode HTTPS negotiates it instead, through
 * the hook the base class calls only in that mode.
 */
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace NorsaNo.IdentityModel.WSTrust.Bindings
{
    /// <summary>
    /// A Kerberos ticket in the message, or HTTP Negotiate (Transport).
    /// </summary>
    public class KerberosWSTrustBinding : WSTrustBindingBase
    {
        public KerberosWSTrustBinding(SecurityMode securityMode)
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
                return SecurityBindingElement.CreateKerberosBindingElement();
            }
            else if (SecurityMode.TransportWithMessageCredential == SecurityMode)
            {
                return SecurityBindingElement.CreateKerberosOverTransportBindingElement();
            }
            // Transport mode has no message security, and the base class calls this method only
            // for the other two modes.
            return null;
        }
    }
}

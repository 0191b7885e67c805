/*
 * Configures a WS-Trust binding whose clients authenticate with X.509 certificates. The base class
 * is given the security mode, and this class supplies the transport settings. It also picks the
 * message security element from that mode, returning no element for modes other than Message and
 * TransportWithMessageCredential.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net;

namespace NorsaNo.IdentityModel.WSTrust.Bindings
{
    public class CertificateWSTrustBinding : WSTrustBindingBase
    {
		public CertificateWSTrustBinding()
			: this(SecurityMode.Message)
		{
        }

        public CertificateWSTrustBinding(SecurityMode securityMode)
            : base(securityMode)
        {
        }

        protected override void ApplyTransportSecurity(HttpTransportBindingElement transport)
		{
			// No HTTP-level authentication is requested; over HTTPS the client certificate
			// required below identifies the caller.
			transport.AuthenticationScheme = AuthenticationSchemes.Anonymous;
	    	var https = transport as HttpsTransportBindingElement;
	    	if (https != null)
	    	{
		    	https.RequireClientCertificate = true;
	    	}
	    }

        protected override SecurityBindingElement CreateSecurityBindingElement()
        {
            if (SecurityMode.Message == this.SecurityMode)
            {
                return SecurityBindingElement.CreateMutualCertificateBindingElement();
            }
            else if (SecurityMode.TransportWithMessageCredential == this.SecurityMode)
            {
                return SecurityBindingElement.CreateCertificateOverTransportBindingElement();
            }

            return null;
        }
    }
}

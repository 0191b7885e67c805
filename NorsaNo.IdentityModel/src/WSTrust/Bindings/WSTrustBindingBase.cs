/*
 * Assembles the binding's element stack and leaves only the security element and the transport
 * authentication to subclasses. CreateBindingElements asks for the subclass's security element in
 * Message and TransportWithMessageCredential modes. It then stamps that element with the message
 * security version and optional RSA proof keys. Text encoding and the transport follow it.
 * SecurityMode and TrustVersion are settable, and they are read each time the elements or the
 * scheme are built.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

namespace NorsaNo.IdentityModel.WSTrust.Bindings
{
    /// <summary>
    /// A binding of a WS-Trust endpoint: message security (Message and TransportWithMessageCredential
    /// modes) for the trust version, text encoding, and HTTP for Message mode, HTTPS otherwise.
    /// </summary>
    public abstract class WSTrustBindingBase : Binding
    {
        protected WSTrustBindingBase(SecurityMode securityMode)
        {
            SecurityMode = securityMode;
            TrustVersion = TrustVersion.WSTrust13;
        }

        public SecurityMode SecurityMode { get; set; }

        public TrustVersion TrustVersion { get; set; }

        /// <summary>
        /// Lets the client prove possession of the token with an RSA key of its own.
        /// </summary>
        public bool EnableRsaProofKeys { get; set; }

        public override string Scheme
        {
            // Builds a throwaway transport element, so Message mode reports "http" and every other
            // mode "https".
            get { return CreateTransportBindingElement().Scheme; }
        }

        public override BindingElementCollection CreateBindingElements()
        {
            BindingElementCollection elements = new BindingElementCollection();
            // In Transport mode no security element is added, and security rests on HTTPS and its
            // authentication alone.
            if (SecurityMode.Message == SecurityMode || SecurityMode.TransportWithMessageCredential == SecurityMode)
            {
                elements.Add(ApplyMessageSecurity(CreateSecurityBindingElement()));
            }
            elements.Add(new TextMessageEncodingBindingElement());
            // The transport element is added last, because WCF requires the transport at the
            // bottom of the stack.
            elements.Add(CreateTransportBindingElement());
            return elements;
        }

        protected abstract SecurityBindingElement CreateSecurityBindingElement();

        protected virtual void ApplyTransportSecurity(HttpTransportBindingElement transport)
        {
        }

        protected virtual SecurityBindingElement ApplyMessageSecurity(SecurityBindingElement securityBindingElement)
        {
            // Only WSTrustFeb2005 selects the February 2005 version set. Any other trust version
            // gets the WS-Trust 1.3 set.
            securityBindingElement.MessageSecurityVersion = TrustVersion == TrustVersion.WSTrustFeb2005
                ? MessageSecurityVersion.WSSecurity11WSTrustFebruary2005WSSecureConversationFebruary2005WSSecurityPolicy11BasicSecurityProfile10
                : MessageSecurityVersion.WSSecurity11WSTrust13WSSecureConversation13WSSecurityPolicy12BasicSecurityProfile10;
            if (EnableRsaProofKeys)
            {
                // The RSA key is an optional endorsing token. InclusionMode Never keeps the key
                // itself out of the message, and no keys are derived from it.
                securityBindingElement.OptionalEndpointSupportingTokenParameters.Endorsing.Add(
                    new RsaSecurityTokenParameters { InclusionMode = SecurityTokenInclusionMode.Never, RequireDerivedKeys = false });
            }
            return securityBindingElement;
        }

        private HttpTransportBindingElement CreateTransportBindingElement()
        {
            // HttpsTransportBindingElement derives from HttpTransportBindingElement, so one
            // variable holds either.
            HttpTransportBindingElement transport = SecurityMode.Message == SecurityMode ? new HttpTransportBindingElement() : new HttpsTransportBindingElement();
            // Transport authentication applies only in Transport mode. With
            // TransportWithMessageCredential the credential travels in the message instead.
            if (SecurityMode.Transport == SecurityMode)
            {
                ApplyTransportSecurity(transport);
            }
            return transport;
        }
    }
}

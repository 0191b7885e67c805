/*
 * Builds the security element for a client that presents a token issued by another STS. The key
 * type and algorithm suite start as SymmetricKey and Basic256. Both can be changed before the base
 * class builds the binding elements.
 */
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

namespace NorsaNo.IdentityModel.WSTrust.Bindings
{
    /// <summary>
    /// A token issued by another STS, with a symmetric or asymmetric proof key, under the
    /// algorithm suite (Basic256 unless set).
    /// </summary>
    public class IssuedTokenWSTrustBinding : WSTrustBindingBase
    {
        public IssuedTokenWSTrustBinding()
            : base(SecurityMode.Message)
        {
            KeyType = SecurityKeyType.SymmetricKey;
            AlgorithmSuite = SecurityAlgorithmSuite.Basic256;
        }

        public SecurityKeyType KeyType { get; set; }

        public SecurityAlgorithmSuite AlgorithmSuite { get; set; }

        protected override SecurityBindingElement CreateSecurityBindingElement()
        {
            IssuedSecurityTokenParameters issuedToken = new IssuedSecurityTokenParameters { KeyType = KeyType };
            SecurityBindingElement result = null;
            // Message mode protects messages with the service certificate, and
            // TransportWithMessageCredential relies on HTTPS. Transport mode leaves the result
            // null, and the base class never asks for it in that mode.
            if (SecurityMode.Message == SecurityMode)
            {
                result = SecurityBindingElement.CreateIssuedTokenForCertificateBindingElement(issuedToken);
            }
            else if (SecurityMode.TransportWithMessageCredential == SecurityMode)
            {
                result = SecurityBindingElement.CreateIssuedTokenOverTransportBindingElement(issuedToken);
            }
            if (result != null)
            {
                // The suite is applied only when an element was created.
                result.DefaultAlgorithmSuite = AlgorithmSuite;
            }
            return result;
        }
    }
}

/*
 * Turns the endpoints listed in the wsTrustEndpointsSection configuration section into WS-Trust
 * service endpoints on a WSTrustServiceHost. The constructor fills three lookup tables keyed by
 * endpoint type or version name. AddEndpoints reads the configured entries and strips the last two
 * characters of each Mode to get its type. It then looks up a binding builder, a security mode and
 * a trust version for that type. Each builder makes a binding for one credential kind and hands it
 * to AddEndpoint, which picks the Feb 2005 or 1.3 contract from the trust version. Types without a
 * builder are skipped without error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.IdentityModel.Tokens;
using MFA;
using NorsaNo.IdentityModel.WSTrust.Bindings;
using Path = NorsaNo.IdentityModel.Endpoints.Path;
using iM = NorsaNo.IdentityModel;

namespace NorsaNo.IdentityModel.WSTrust
{
    /// <summary>
    /// This class represents the pipeline of endpoints that are enabled for
    /// the WSTrustServiceHost.
    /// </summary>
    class SATrustedEndpointFactory
    {
        // Associate a security mode for each endpoint type.
        private Dictionary<string, SecurityMode> securityModeForEndpointMode = new Dictionary<string, SecurityMode>();

        // Associate the handler for each endpoint type.
        private Dictionary<string, AuthenticationElementHandler> authenticationElementHandlers = new Dictionary<string, AuthenticationElementHandler>();

        // Associate the TrustVersion for each endpoint type.
        private Dictionary<string, TrustVersion> wsTrustVersions = new Dictionary<string, TrustVersion>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each type may appear only once per table.
        /// Every type that has a builder also has a security mode here. LocalWindows has a mode but
        /// no builder, so AddEndpoints skips it.
        /// </summary>
        public SATrustedEndpointFactory()
        {
            // NOTE: We do not publish a metadata endpoint for the Ws-Trust services
            // and currently require the consuming party knows and follows the
            // requirements for both Ws-Trust Feb 2005 and WS-Trust 1.3.  SecurityMode is also
            // carried as metadata by the bindings, but in this case, the SecurityToken
            // service needs to accommodate various consumers.

            // Not all endpointtypes are found here
            securityModeForEndpointMode.Add("Certificate", SecurityMode.Message);
            securityModeForEndpointMode.Add("Username", SecurityMode.Message);
            securityModeForEndpointMode.Add("Windows", SecurityMode.Message);
            securityModeForEndpointMode.Add("IssuedTokenAsymmetricBasic256", SecurityMode.Message);
            securityModeForEndpointMode.Add("IssuedTokenAsymmetricBasic256Sha256", SecurityMode.Message);
            securityModeForEndpointMode.Add("IssuedTokenSymmetricBasic256", SecurityMode.Message);
            securityModeForEndpointMode.Add("IssuedTokenSymmetricBasic256Sha256", SecurityMode.Message);
            securityModeForEndpointMode.Add("IssuedTokenSymmetricTripleDes", SecurityMode.Message);
            securityModeForEndpointMode.Add("IssuedTokenSymmetricTripleDesSha256", SecurityMode.Message);
            // Types with Mixed in the name use TransportWithMessageCredential, which is transport
            // security with the client credential carried in the message.
            securityModeForEndpointMode.Add("CertificateMixed", SecurityMode.TransportWithMessageCredential);
            securityModeForEndpointMode.Add("KerberosMixed", SecurityMode.TransportWithMessageCredential);
            securityModeForEndpointMode.Add("UsernameMixed", SecurityMode.TransportWithMessageCredential);
            securityModeForEndpointMode.Add("WindowsMixed", SecurityMode.TransportWithMessageCredential);
            securityModeForEndpointMode.Add("IssuedTokenMixedAsymmetricBasic256", SecurityMode.TransportWithMessageCredential);
            securityModeForEndpointMode.Add("IssuedTokenMixedAsymmetricBasic256Sha256", SecurityMode.TransportWithMessageCredential);
            securityModeForEndpointMode.Add("IssuedTokenMixedSymmetricBasic256", SecurityMode.TransportWithMessageCredential);
            securityModeForEndpointMode.Add("IssuedTokenMixedSymmetricBasic256Sha256", SecurityMode.TransportWithMessageCredential);
            securityModeForEndpointMode.Add("IssuedTokenMixedSymmetricTripleDes", SecurityMode.TransportWithMessageCredential);
            securityModeForEndpointMode.Add("IssuedTokenMixedSymmetricTripleDesSha256", SecurityMode.TransportWithMessageCredential);
            // These types rely on transport security alone.
            securityModeForEndpointMode.Add("CertificateTransport", SecurityMode.Transport);
            securityModeForEndpointMode.Add("LocalWindows", SecurityMode.Transport);
            securityModeForEndpointMode.Add("UsernameBasicTransport", SecurityMode.Transport);
            securityModeForEndpointMode.Add("WindowsTransport", SecurityMode.Transport);

            // Not all endpointtypes are found here
            authenticationElementHandlers.Add("Certificate", CreateCertificateWSTrustBinding);
            // Variants of one credential kind share a builder; the security mode looked up for the
            // type is what tells them apart.
            authenticationElementHandlers.Add("CertificateMixed", CreateCertificateWSTrustBinding);
            authenticationElementHandlers.Add("CertificateTransport", CreateCertificateWSTrustBinding);
            authenticationElementHandlers.Add("KerberosMixed", CreateKerberosWSTrustBinding);
            authenticationElementHandlers.Add("Username", CreateUserNameWSTrustBinding);
            authenticationElementHandlers.Add("UsernameMixed", CreateUserNameWSTrustBinding);
            authenticationElementHandlers.Add("UsernameBasicTransport", CreateUserNameWSTrustBinding);
            authenticationElementHandlers.Add("Windows", CreateWindowsWSTrustBinding);
            authenticationElementHandlers.Add("WindowsMixed", CreateWindowsWSTrustBinding);
            authenticationElementHandlers.Add("WindowsTransport", CreateWindowsWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenAsymmetricBasic256", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenAsymmetricBasic256Sha256", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenMixedAsymmetricBasic256", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenMixedAsymmetricBasic256Sha256", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenSymmetricBasic256", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenSymmetricBasic256Sha256", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenMixedSymmetricBasic256", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenMixedSymmetricBasic256Sha256", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenSymmetricTripleDes", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenSymmetricTripleDesSha256", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenMixedSymmetricTripleDes", CreateIssuedTokenWSTrustBinding);
            authenticationElementHandlers.Add("IssuedTokenMixedSymmetricTripleDesSha256", CreateIssuedTokenWSTrustBinding);

            // Only these two exact lower-case names are recognised as Version values, since the
            // table uses the default case-sensitive comparer.
            wsTrustVersions.Add("wstrust2005", TrustVersion.WSTrustFeb2005);
            wsTrustVersions.Add("wstrust13", TrustVersion.WSTrust13);

        }

        /// <summary>
        /// This method creates the list of service endpoints.
        /// </summary>
        /// <param name="serviceHost"> The service host for the service.</param>
        internal void AddEndpoints(WSTrustServiceHost serviceHost)
        {
            // Get list of enabled endpoints
            Collection<EnabledEndpoint> enabledEndpoints = RetrieveEnabledEndpoints();

            // Endpoints are added in the order the configuration lists them.
            foreach (EnabledEndpoint endpoint in enabledEndpoints)
            {
                // The type is Mode without its last two characters, so a Mode of "UsernameMixed13"
                // gives "UsernameMixed". Mode needs at least two characters, or Substring throws
                // ArgumentOutOfRangeException.
                string endpointType = endpoint.Mode.Substring(0, endpoint.Mode.Length - 2);

                AuthenticationElementHandler endPointHandler;
                // The lookup is case-sensitive, so a type that differs only in letter case is
                // skipped like an unknown one.
                if (!authenticationElementHandlers.TryGetValue(endpointType, out endPointHandler))
                {
                    // This endpoint is not wired up for service operations - continue.
                    continue;
                }

                // Set the appropriate version of the WS-Trust specification for the particular endpoint.
                TrustVersion trustVersion;
                // The version found here decides in AddEndpoint which contract the endpoint
                // serves.
                wsTrustVersions.TryGetValue(endpoint.Version, out trustVersion);

                // Set the security mode for the particular endpoint that will be exposed.
                SecurityMode securityMode;
                // This lookup always succeeds for types that passed the handler check, since every
                // handler key also has a security mode.
                securityModeForEndpointMode.TryGetValue(endpointType, out securityMode);

                // Invoke the appropriate endpoint creation function based on the endpoint type.
                endPointHandler.Invoke(serviceHost, endpoint, trustVersion, securityMode);
            }
        }

        /// <summary>
        /// Common signature that lets one table map every endpoint type to one of the five builder
        /// methods below.
        /// </summary>
        private delegate void AuthenticationElementHandler(
            WSTrustServiceHost serviceHost,
            EnabledEndpoint endPoint,
            TrustVersion trustVersion,
            SecurityMode securityMode);

        /// <summary>
        /// Builds an issued-token binding whose key type and algorithm suite come from the endpoint
        /// type.
        /// </summary>
        private void CreateIssuedTokenWSTrustBinding(
            WSTrustServiceHost serviceHost,
            EnabledEndpoint endpoint,
            TrustVersion trustVersion,
            SecurityMode securityMode)
        {
            IssuedTokenWSTrustBinding result = new IssuedTokenWSTrustBinding();
            result.TrustVersion = trustVersion;
            result.SecurityMode = securityMode;

            result.Namespace = @"http://schemas.microsoft.com/ws/2008/06/identity/securitytokenservice";

            if (endpoint.Mode != null)
            {
                // Each case holds both the Mixed and non-Mixed name; the security mode already set
                // above is what distinguishes them. All twelve issued-token types registered in
                // the constructor match a case.
                switch (endpoint.Mode.Substring(0, endpoint.Mode.Length - 2))
                {
                    // The Basic256 cases set only the key type and leave the algorithm suite at
                    // the binding's own default.
                    case "IssuedTokenAsymmetricBasic256":
                    case "IssuedTokenMixedAsymmetricBasic256":
                        result.KeyType = SecurityKeyType.AsymmetricKey;
                        break;

                    case "IssuedTokenAsymmetricBasic256Sha256":
                    case "IssuedTokenMixedAsymmetricBasic256Sha256":
                        result.KeyType = SecurityKeyType.AsymmetricKey;
                        result.AlgorithmSuite = SecurityAlgorithmSuite.Basic256Sha256;
                        break;

                    case "IssuedTokenSymmetricBasic256":
                    case "IssuedTokenMixedSymmetricBasic256":
                        result.KeyType = SecurityKeyType.SymmetricKey;
                        break;

                    case "IssuedTokenSymmetricBasic256Sha256":
                    case "IssuedTokenMixedSymmetricBasic256Sha256":
                        result.KeyType = SecurityKeyType.SymmetricKey;
                        result.AlgorithmSuite = SecurityAlgorithmSuite.Basic256Sha256;
                        break;

                    case "IssuedTokenSymmetricTripleDes":
                    case "IssuedTokenMixedSymmetricTripleDes":
                        result.KeyType = SecurityKeyType.SymmetricKey;
                        result.AlgorithmSuite = SecurityAlgorithmSuite.TripleDes;
                        break;

                    case "IssuedTokenSymmetricTripleDesSha256":
                    case "IssuedTokenMixedSymmetricTripleDesSha256":
                        result.KeyType = SecurityKeyType.SymmetricKey;
                        result.AlgorithmSuite = SecurityAlgorithmSuite.TripleDesSha256;
                        break;
                }
            }
            // This step and AddEndpoint run after the switch, so they apply to every issued-token
            // type.
            result.EnableRsaProofKeys = true;
            this.AddEndpoint(serviceHost, endpoint.EndpointPath, result,trustVersion);
        }

        /// <summary>
        /// Adds a kerberos binding for ADFS endpoint
        /// </summary>
        /// <param name="serviceHost"></param>
        /// <param name="endpoint"></param>
        /// <param name="trustVersion"></param>
        /// <param name="securityMode"></param>
        private void CreateKerberosWSTrustBinding(
            WSTrustServiceHost serviceHost,
            EnabledEndpoint endpoint,
            TrustVersion trustVersion,
            SecurityMode securityMode)
        {
            // KerberosMixed is the only type registered for this builder, so the security mode it
            // receives is TransportWithMessageCredential.
            WSTrustBindingBase wsTrustBinding = new KerberosWSTrustBinding(securityMode);
            wsTrustBinding.TrustVersion = trustVersion;
            wsTrustBinding.EnableRsaProofKeys = true;
            // Namespace is set through this Binding reference, which is the same object as
            // wsTrustBinding.
            Binding result = wsTrustBinding;

            result.Namespace = @"http://schemas.microsoft.com/ws/2008/06/identity/securitytokenservice";

            AddEndpoint(serviceHost, endpoint.EndpointPath, result,trustVersion);
        }

        private void CreateCertificateWSTrustBinding(
            WSTrustServiceHost serviceHost,
            EnabledEndpoint endpoint,
            TrustVersion trustVersion,
            SecurityMode securityMode)
        {
            // Serves Certificate, CertificateMixed and CertificateTransport, which differ only in
            // the security mode passed in.
            WSTrustBindingBase wsTrustBinding = new CertificateWSTrustBinding(securityMode);
            wsTrustBinding.TrustVersion = trustVersion;
            wsTrustBinding.Namespace = @"http://schemas.microsoft.com/ws/2008/06/identity/securitytokenservice";
            wsTrustBinding.EnableRsaProofKeys = true;
            this.AddEndpoint(serviceHost, endpoint.EndpointPath, wsTrustBinding, trustVersion);
        }

        private void CreateUserNameWSTrustBinding(
            WSTrustServiceHost serviceHost,
            EnabledEndpoint endpoint,
            TrustVersion trustVersion,
            SecurityMode securityMode)
        {
            // The type, compared without regard to case, picks the HTTP client credential.
            // UsernameBasicTransport gets Basic, while Username and UsernameMixed get Windows.
            WSTrustBindingBase wsTrustBinding = !StringComparer.OrdinalIgnoreCase.Equals(
            endpoint.Mode.Substring(0, endpoint.Mode.Length - 2), "UsernameBasicTransport") ? new UserNameWSTrustBinding(securityMode,
                    HttpClientCredentialType.Windows) :
                new UserNameWSTrustBinding(securityMode,
                    HttpClientCredentialType.Basic);

            wsTrustBinding.TrustVersion = trustVersion;
            wsTrustBinding.Namespace = @"http://schemas.microsoft.com/ws/2008/06/identity/securitytokenservice";
            wsTrustBinding.EnableRsaProofKeys = true;
            this.AddEndpoint(serviceHost, endpoint.EndpointPath, wsTrustBinding, trustVersion);
        }

        private void CreateWindowsWSTrustBinding(
            WSTrustServiceHost serviceHost,
            EnabledEndpoint endPoint,
            TrustVersion trustVersion,
            SecurityMode securityMode)
        {
            // Serves Windows with Message security, plus WindowsMixed and WindowsTransport, which
            // take the branch below.
            WSTrustBindingBase wsTrustBinding = new WindowsWSTrustBinding(securityMode);
            wsTrustBinding.TrustVersion = trustVersion;
            wsTrustBinding.EnableRsaProofKeys = true;
            Binding result = wsTrustBinding;

            // The webHttpBinding is designed for Windows Authentication and was removing a message credential element
            // (as designed).  This code will reinsert the element since we are explicitly defining backchannel endpoints
            // with message credentials.
            if (securityMode == SecurityMode.Transport || securityMode == SecurityMode.TransportWithMessageCredential)
            {
                // CreateBindingElements returns a new element collection, so changing the HTTPS
                // element here leaves wsTrustBinding as it was. The CustomBinding built from the
                // collection then replaces result.
                BindingElementCollection bindingElements = result.CreateBindingElements();

                HttpsTransportBindingElement httpsBindingElement = bindingElements.Find<HttpsTransportBindingElement>();
                // Negotiate lets the HTTPS transport accept Windows authentication through
                // Kerberos or NTLM.
                httpsBindingElement.AuthenticationScheme = AuthenticationSchemes.Negotiate;

                result = new CustomBinding(bindingElements);
            }

            // Namespace is set only after the possible swap, so it lands on the binding that is
            // actually registered.
            result.Namespace = @"http://schemas.microsoft.com/ws/2008/06/identity/securitytokenservice";
            this.AddEndpoint(serviceHost, endPoint.EndpointPath, result,trustVersion);
        }

        /// <summary>
        /// Adds the endpoint at endpointPath under the contract that matches the trust version. A
        /// version that is neither Feb 2005 nor 1.3 adds nothing.
        /// </summary>
        private void AddEndpoint(WSTrustServiceHost serviceHost,string endpointPath,Binding binding,TrustVersion trustVersion)
        {
            if (trustVersion.Equals(TrustVersion.WSTrustFeb2005))
            {
                serviceHost.AddServiceEndpoint(typeof(IWSTrustFeb2005AsyncContract), binding, endpointPath);
            }
            else if (trustVersion.Equals(TrustVersion.WSTrust13))
            {
                serviceHost.AddServiceEndpoint(typeof(IWSTrust13AsyncContract), binding, endpointPath);
            }

        }

        /// <summary>
        /// Reads the wsTrustEndpointsSection configuration section. If the section is missing or of
        /// another type, the result is empty and AddEndpoints adds no endpoints.
        /// </summary>
        private Collection<EnabledEndpoint> RetrieveEnabledEndpoints()
        {
            Collection<EnabledEndpoint> result = new Collection<EnabledEndpoint>();

            MFA.Utilities.WsTrustEndpointsSection section = ConfigurationManager.GetSection("wsTrustEndpointsSection") as MFA.Utilities.WsTrustEndpointsSection;
            if (section != null)
            {
                foreach (MFA.Utilities.EndpointElement element in section.Endpoints)
                {
                    // Each entry's address comes from Path.LookupAddress, keyed by the entry's
                    // Name.
                    result.Add(new EnabledEndpoint(element.Name, element.Type, Path.LookupAddress(element.Name)));
                }
            }
            return result;
        }
    }
}

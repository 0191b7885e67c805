using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using MFA.Utilities;
using NorsaNo.IdentityModel.WSTrust;
using WSTrustServiceHostFactory = NorsaNo.IdentityModel.WSTrust.WSTrustServiceHostFactory;
using NorsaNo.IdentityModel.WSTrust.Bindings;

namespace NorsaNo.IdentityModel.WSTrust
{
    /// <summary>
    /// This factory creates WSTrust service and endpoints. 
    /// </summary>
    public class SAWSTrustServiceHostFactory : WSTrustServiceHostFactory
    {
        /// <summary>
        /// Create a <see cref="SAWSTrustServiceHost"/>
        /// </summary>
        /// <param name="constructorString">ConstructorString is used to construct a SAWSTrustServiceHost. 
        /// Currently, ConstructorString is configured to be the name of the securityTokenService configuration section.</param>
        /// <param name="baseAddresses"> BaseAddresses are set here as follows: 
        /// one WSTrust end point is created for each base address (if only one base address is specified, only one WSTrust endpoint is created).
        /// for each base address, an endpoint name is appended to it for constructing the WSTrust endpoint.
        /// </param>
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            try
            {
                Debug.Show($"[SaWSTrustServiceHostFactory].[CreateServiceHost]: Constructor string: {constructorString}, Uri count {baseAddresses.Length}");

                if (string.IsNullOrEmpty(constructorString))
                {
                    throw new ArgumentNullException("constructorString");
                }

                SASecurityTokenServiceConfiguration config = (SASecurityTokenServiceConfiguration)CreateSecurityTokenServiceConfiguration(constructorString);
                if (config == null)
                {
                    throw new InvalidOperationException(constructorString);
                }

                baseAddresses = RewriteUris(baseAddresses);

                SAWSTrustServiceHost serviceHost = new SAWSTrustServiceHost(config, baseAddresses);
                // The host may hold credentials already, and a second behavior of a type cannot be added.
                ServiceCredentials cred = serviceHost.Description.Behaviors.Remove<ServiceCredentials>() ?? new ServiceCredentials();
                cred.ServiceCertificate.Certificate = SASetting.ServerSigningCertificate;
                serviceHost.Description.Behaviors.Add(cred);

                return serviceHost;
            }
            catch (Exception ex)
            {
                Debug.Show($"[SaWSTrustServiceHostFactory].[CreateServiceHost]: {ex}");
                throw;
            }
        }

        private static Uri[] RewriteUris(IEnumerable<Uri> oldAddresses)
        {
            var epConfig = System.Configuration.ConfigurationManager.GetSection("wsTrustEndpointsSection") as WsTrustEndpointsSection;
            if (epConfig != null && !string.IsNullOrEmpty(epConfig.HostName))
            {
                // Get the uri, then change the hostname as needed.
                // https://[servername]:portno/endpointpath/13
                return oldAddresses.Select(uri => new Uri(string.Format("{0}://{1}:{2}{3}", uri.Scheme, epConfig.HostName, uri.Port, uri.AbsolutePath))).ToArray();
            }
            else return oldAddresses.ToArray();
        }
    }
}

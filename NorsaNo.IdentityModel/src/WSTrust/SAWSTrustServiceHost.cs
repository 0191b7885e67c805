/*
 * Hosts the WS-Trust service. When configuration is applied, it adds the endpoints built by
 * SATrustedEndpointFactory and attaches SACustomEndpointBehavior to every endpoint. It also points
 * HTTPS metadata at /mex and replaces the throttling limits with ones scaled by processor count.
 */
using System;
using System.IdentityModel.Configuration;
using System.Linq;
using System.Net.Security;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

using WSTrustServiceHostFactory = NorsaNo.IdentityModel.WSTrust.WSTrustServiceHostFactory;
using NorsaNo.IdentityModel.WSTrust;
using NorsaNo.IdentityModel.WSTrust.Bindings;
using System.ServiceModel.Activation;

namespace NorsaNo.IdentityModel.WSTrust
{
    /// <summary>
    /// This host service creates the ADFS end-points as required by ADFS
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class SAWSTrustServiceHost : WSTrustServiceHost
    {
        public SAWSTrustServiceHost(SecurityTokenServiceConfiguration securityTokenServiceConfiguration, params Uri[] baseAddresses)
            : this(new WSTrustServiceContract(securityTokenServiceConfiguration), baseAddresses)
        {
        }

        public SAWSTrustServiceHost(WSTrustServiceContract serviceContract, params Uri[] baseAddresses)
            : base(serviceContract, baseAddresses)
        {
            // The service certificate is copied only when the configuration has one; otherwise the
            // host's own credential is left untouched.
            if (this.ServiceContract.SecurityTokenServiceConfiguration.ServiceCertificate != null)
            {
                this.Credentials.ServiceCertificate.Certificate = this.ServiceContract.SecurityTokenServiceConfiguration.ServiceCertificate;
            }
        }
        protected override void ApplyConfiguration()
        {
            // Runs first, so endpoints from the base configuration exist before the factory adds
            // more, and the loop below covers both.
            base.ApplyConfiguration();

            SATrustedEndpointFactory wstrustEndpointFactory = new SATrustedEndpointFactory();

            wstrustEndpointFactory.AddEndpoints(this);

            foreach (ServiceEndpoint endpoint in this.Description.Endpoints)
            {
                endpoint.Behaviors.Add(new SACustomEndpointBehavior());
            }

            ServiceMetadataBehavior smb = this.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (smb != null)
            {
                string baseAddress = this.BaseAddresses.Single(u => u.Scheme =="https").AbsoluteUri + "/mex";
                smb.HttpsGetUrl = new Uri(baseAddress);
            }

            int cores = System.Environment.ProcessorCount;

            // With 4 processors this gives 3968 concurrent calls, 464 instances and 24800
            // sessions.
            ServiceThrottlingBehavior throttlingBehavior = new ServiceThrottlingBehavior()
            {
                MaxConcurrentCalls = 16 * cores * 62,
                MaxConcurrentInstances = 116 * cores,
                MaxConcurrentSessions = 100 * cores * 62
            };

            // The behavior collection allows one entry per type, so any existing throttling
            // behavior is removed before this one is added.
            this.Description.Behaviors.Remove<ServiceThrottlingBehavior>();
            this.Description.Behaviors.Add(throttlingBehavior);

        }
    }

}

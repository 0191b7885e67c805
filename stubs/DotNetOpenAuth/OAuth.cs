// Stand-in for the OAuth service-provider types of the DotNetOpenAuth library (namespace
// DotNetOpenAuth.OAuth), which no registry serves: only what the identity provider uses.
using DotNetOpenAuth.Messaging;
using DotNetOpenAuth.OAuth.ChannelElements;

namespace DotNetOpenAuth.OAuth
{
    /// <summary>
    /// The format of generated verification codes.
    /// </summary>
    public enum VerificationCodeFormat
    {
    }

    /// <summary>
    /// What a service provider offers: here only the binding elements that sign its messages.
    /// </summary>
    public class ServiceProviderDescription
    {
        public ITamperProtectionChannelBindingElement[] TamperProtectionElements { get; set; }
    }

    /// <summary>
    /// An OAuth service provider that works together with an OpenID provider, over a token manager
    /// that stores its consumers and tokens.
    /// </summary>
    public class ServiceProviderOpenIdProvider
    {
        public ServiceProviderOpenIdProvider(ServiceProviderDescription serviceDescription, IServiceProviderTokenManager tokenManager)
        {
            TokenManager = tokenManager;
        }

        public IServiceProviderTokenManager TokenManager { get; private set; }
    }
}

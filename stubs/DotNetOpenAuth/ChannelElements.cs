// Stand-in for the channel-element types of the DotNetOpenAuth library (namespace
// DotNetOpenAuth.OAuth.ChannelElements), which no registry serves: only what the identity provider
// uses. The identity provider calls no member of these interfaces.
using DotNetOpenAuth.Messaging;

namespace DotNetOpenAuth.OAuth.ChannelElements
{
    /// <summary>
    /// A consumer registered with the service provider.
    /// </summary>
    public interface IConsumerDescription
    {
    }

    /// <summary>
    /// An access token issued by the service provider.
    /// </summary>
    public interface IServiceProviderAccessToken
    {
    }

    /// <summary>
    /// A request token issued by the service provider.
    /// </summary>
    public interface IServiceProviderRequestToken
    {
    }

    /// <summary>
    /// The store of a service provider's consumers and tokens.
    /// </summary>
    public interface IServiceProviderTokenManager
    {
    }

    /// <summary>
    /// Signs messages with HMAC-SHA1.
    /// </summary>
    public class HmacSha1SigningBindingElement : ITamperProtectionChannelBindingElement
    {
    }
}

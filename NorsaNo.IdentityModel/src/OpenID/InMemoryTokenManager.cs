using DotNetOpenAuth.OAuth.ChannelElements;

namespace NorsaNo.IdentityModel.OpenID
{
    /// <summary>
    /// The in-memory token store of the OAuth service provider, one per application (OAuthHybrid
    /// keeps it in application state).
    /// </summary>
    public class InMemoryTokenManager : IServiceProviderTokenManager
    {
    }
}

/*
 * Builds one shared OAuth service provider for the OpenID hybrid extension, and keeps its token
 * manager in the ASP.NET application state. The static constructor runs on first use of
 * OAuthHybrid, so an HttpContext must exist at that moment. GetServiceDescription returns a new
 * description each call, signed only with HMAC-SHA1.
 */
using DotNetOpenAuth.OAuth;
using DotNetOpenAuth.OAuth.ChannelElements;
using System.Web;

namespace NorsaNo.IdentityModel.OpenID
{
    public class OAuthHybrid
    {
        static OAuthHybrid()
        {
            ServiceProvider = new ServiceProviderOpenIdProvider(GetServiceDescription(), TokenManager);
        }

        internal static IServiceProviderTokenManager TokenManager
        {
            get
            {
                // The first request to find no manager stores a new InMemoryTokenManager, and
                // every later read returns that same instance.
                IServiceProviderTokenManager tokenMgr = (IServiceProviderTokenManager)HttpContext.Current.Application["TokenManager"];
                if (tokenMgr == null)
                    HttpContext.Current.Application["TokenManager"] = tokenMgr = new InMemoryTokenManager();
                return tokenMgr;
            }
        }

        public static ServiceProviderOpenIdProvider ServiceProvider { get; private set; }

        public static ServiceProviderDescription GetServiceDescription()
        {
            // add message parts to sign for openid
            ServiceProviderDescription serviceDescription = new ServiceProviderDescription();
            serviceDescription.TamperProtectionElements = new DotNetOpenAuth.Messaging.ITamperProtectionChannelBindingElement[] 
            { 
                new DotNetOpenAuth.OAuth.ChannelElements.HmacSha1SigningBindingElement()
            };
            return serviceDescription;
        }
    }
}

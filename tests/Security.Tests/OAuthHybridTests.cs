/*
 * Checks that OAuthHybrid's service provider uses an InMemoryTokenManager. That manager is the
 * same instance held in application state under "TokenManager" and returned by
 * OAuthHybrid.TokenManager in a later request on the same site.
 */
using System.Web;
using NorsaNo.IdentityModel.OpenID;
using Xunit;

namespace Security.Tests
{
    public class OAuthHybridTests
    {
        [Fact]
        public void The_service_provider_works_over_the_one_token_manager_of_the_application()
        {
            var site = Site.Start();
            site.Run(() =>
            {
                Assert.IsType<InMemoryTokenManager>(OAuthHybrid.ServiceProvider.TokenManager);
                Assert.Same(OAuthHybrid.ServiceProvider.TokenManager, HttpContext.Current.Application["TokenManager"]);
            });
            site.Run(() => Assert.Same(OAuthHybrid.ServiceProvider.TokenManager, OAuthHybrid.TokenManager));
        }
    }
}

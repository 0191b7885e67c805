/*
 * Exercises the introspection endpoint through the Introspect helper, which posts one token with
 * HTTP Basic client credentials from a fresh browser. Access and refresh tokens from the code flow
 * must be reported active with their client, user, scope and expiry, and they stay active on a
 * site started with consent storage off. Changed tokens are reported inactive, and so are tokens
 * whose refresh token was revoked. A client that may not introspect gets 401 with active false.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Oidc")]
    public class OidcIntrospectionTests
    {
        /// <summary>
        /// Defaults to the webapp client on the shared site; passing a site sends the request to a
        /// site started with its own configuration.
        /// </summary>
        private static Response Introspect(string token, string client = "webapp", string secret = Oidc.WebAppSecret, Site site = null)
        {
            return new Browser(site ?? Oidc.Site).Post("http://localhost/OidcIntrospection.aspx", new NameValueCollection { { "token", token } }, Oidc.Basic(client, secret));
        }

        [Fact]
        public void Access_and_refresh_tokens_are_reported_active_with_their_client_user_scope_and_expiry()
        {
            var tokens = Oidc.CodeFlow(Oidc.Site, "openid%20offline_access");

            var access = JObject.Parse(Introspect((string)tokens["access_token"]).Body);
            var refresh = JObject.Parse(Introspect((string)tokens["refresh_token"]).Body);

            foreach (var answer in new[] { access, refresh })
            {
                Assert.Equal("true", (string)answer["active"]);
                Assert.Equal("webapp", (string)answer["client_id"]);
                Assert.Equal("alice", (string)answer["username"]);
                Assert.NotNull((string)answer["exp"]);
                // The scope is expected as "offline_access openid", not in the requested order.
                Assert.Equal("offline_access openid", (string)answer["scope"]);
            }
        }

        [Fact]
        public void Without_consent_storage_the_users_tokens_are_active()
        {
            // Start edits the configuration before the site runs; Single requires exactly one
            // realm element.
            var site = Oidc.Start(config => config.Descendants("realm").Single().SetAttributeValue("storeConsent", "false"));
            var tokens = Oidc.CodeFlow(site, "openid%20offline_access");

            foreach (var kind in new[] { "access_token", "refresh_token" })
                Assert.Equal("true", (string)JObject.Parse(Introspect((string)tokens[kind], site: site).Body)["active"]);
        }

        [Fact]
        public void Changed_or_revoked_tokens_are_inactive_and_clients_without_introspection_are_refused()
        {
            var tokens = Oidc.CodeFlow(Oidc.Site, "openid%20offline_access");
            Assert.Equal("false", (string)JObject.Parse(Introspect(Oidc.Tampered((string)tokens["access_token"])).Body)["active"]);
            // Putting a character in front of the refresh token is enough to make it unknown.
            Assert.Equal("false", (string)JObject.Parse(Introspect("x" + tokens["refresh_token"]).Body)["active"]);

            // The service client authenticates correctly but may not introspect, so it is refused
            // with 401, and the body still says inactive.
            var refused = Introspect((string)tokens["access_token"], "service", Oidc.ServiceSecret);
            Assert.Equal(401, refused.Status);
            Assert.Equal("false", (string)JObject.Parse(refused.Body)["active"]);

            new Browser(Oidc.Site).Post("http://localhost/OidcRevocation.aspx", new NameValueCollection { { "token", (string)tokens["access_token"] } }, Oidc.Basic("webapp", Oidc.WebAppSecret));
            Assert.Equal("false", (string)JObject.Parse(Introspect((string)tokens["access_token"]).Body)["active"]);
            // Revoking only the access token also makes the refresh token from the same grant
            // inactive.
            Assert.Equal("false", (string)JObject.Parse(Introspect((string)tokens["refresh_token"]).Body)["active"]);
        }
    }
}

/*
 * Covers the grants of the token endpoint. Client credentials yield a one-hour bearer token
 * without a subject, whether the client authenticates in the form or in the header, and a theory
 * pairs each refused case with its error and status. An authorization code redeems once, the
 * password grant is refused without a licence, and a refresh token works until it is revoked. One
 * test runs two code flows on a fresh site and then the sign-in with security questions.
 */
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Oidc")]
    public class OidcTokenTests
    {
        [Fact]
        public void Client_credentials_give_a_bearer_access_token_for_a_resource_scope()
        {
            // Credentials in the form body and in an HTTP Basic header must give the same answer.
            var byForm = Oidc.Token(Oidc.Site, new NameValueCollection { { "grant_type", "client_credentials" }, { "scope", "api" }, { "client_id", "service" }, { "client_secret", Oidc.ServiceSecret } });
            var byHeader = Oidc.Token(Oidc.Site, new NameValueCollection { { "grant_type", "client_credentials" }, { "scope", "api" } }, Oidc.Basic("service", Oidc.ServiceSecret));

            foreach (var response in new[] { byForm, byHeader })
            {
                Assert.Equal(200, response.Status);
                var answer = JObject.Parse(response.Body);
                Assert.Equal("Bearer", (string)answer["token_type"]);
                Assert.Equal("3600", (string)answer["expires_in"]);
                var claims = Oidc.Payload((string)answer["access_token"]);
                Assert.Equal("service", (string)claims["client_id"]);
                Assert.Equal("api", (string)claims["scope"]);
                // A client-credentials token acts for the client alone, so it has no sub claim.
                Assert.Null(claims["sub"]);
            }
        }
    
        [Theory]
        [InlineData("service", Oidc.ServiceSecret, "openid", "invalid_request", 400)]
        [InlineData("service", Oidc.ServiceSecret, "unknown", "invalid_scope", 400)]
        [InlineData("service", Oidc.ServiceSecret, "api admin", "unauthorized_client", 401)]
        [InlineData("service", Oidc.WebAppSecret, "api", "access_denied", 400)]
        [InlineData("webapp", Oidc.WebAppSecret, "api", "unauthorized_client", 401)]
        public void Client_credentials_are_refused_with_the_errors_status(string client, string secret, string scope, string error, int status)
        {
            // Cases: openid is not allowed with client credentials (400 invalid_request), an
            // unknown scope gives invalid_scope, a scope the client may not have gives 401, a
            // wrong secret gives access_denied with 400, and webapp may not use this grant at all
            // (401).
            var response = Oidc.Token(Oidc.Site, new NameValueCollection { { "grant_type", "client_credentials" }, { "scope", scope } }, Oidc.Basic(client, secret));

            Assert.Equal(status, response.Status);
            Assert.Equal(error, (string)JObject.Parse(response.Body)["error"]);
        }

        [Fact]
        public void An_authorization_code_gives_tokens_once()
        {
            var code = Oidc.Authorize(Oidc.SignedIn(Oidc.Site), Oidc.CodeQuery + "openid")["code"];
            var redeem = new NameValueCollection { { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", Oidc.Callback } };

            Assert.Equal(200, Oidc.Token(Oidc.Site, redeem, Oidc.Basic("webapp", Oidc.WebAppSecret)).Status);
            // The same code redeemed a second time must fail with 400 invalid_grant.
            var again = Oidc.Token(Oidc.Site, redeem, Oidc.Basic("webapp", Oidc.WebAppSecret));
            Assert.Equal(400, again.Status);
            Assert.Equal("invalid_grant", (string)JObject.Parse(again.Body)["error"]);
        }

        [Fact]
        public void Password_grant_is_refused_without_a_licence()
        {
            // Even with valid credentials and a correct user password, the grant is refused with
            // invalid_license.
            var response = Oidc.Token(Oidc.Site, new NameValueCollection { { "grant_type", "password" }, { "scope", "openid" }, { "username", "alice" }, { "password", "Alice-Passw0rd" } }, Oidc.Basic("service", Oidc.ServiceSecret));

            Assert.Equal(400, response.Status);
            Assert.Equal("invalid_license", (string)JObject.Parse(response.Body)["error"]);
        }

        [Fact]
        public void Saved_consents_keep_the_users_security_questions()
        {
            // A fresh site keeps other tests' consents out; the second flow runs against what the
            // first stored before the question sign-in is tried.
            var site = Oidc.Start();
            Oidc.CodeFlow(site, "openid");
            Oidc.CodeFlow(site, "openid");
            SignInTests.SignInWithQuestions(site);
        }

        [Fact]
        public void Refresh_token_gives_new_tokens_until_it_is_revoked()
        {
            var refreshToken = (string)Oidc.CodeFlow(Oidc.Site, "openid%20offline_access")["refresh_token"];
            var refresh = new NameValueCollection { { "grant_type", "refresh_token" }, { "refresh_token", refreshToken } };

            var response = Oidc.Token(Oidc.Site, refresh, Oidc.Basic("webapp", Oidc.WebAppSecret));
            Assert.Equal(200, response.Status);
            var tokens = JObject.Parse(response.Body);
            Assert.Equal("alice", (string)Oidc.Payload((string)tokens["id_token"])["sub"]);

            // Revoking the refresh token itself must make the same refresh request fail afterwards
            // with 400 invalid_grant.
            var revoked = new Browser(Oidc.Site).Post("http://localhost/OidcRevocation.aspx", new NameValueCollection { { "token", refreshToken } }, Oidc.Basic("webapp", Oidc.WebAppSecret));
            Assert.Equal(200, revoked.Status);
            response = Oidc.Token(Oidc.Site, refresh, Oidc.Basic("webapp", Oidc.WebAppSecret));
            Assert.Equal(400, response.Status);
            Assert.Equal("invalid_grant", (string)JObject.Parse(response.Body)["error"]);
        }
    }
}

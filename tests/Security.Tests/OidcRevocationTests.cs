/*
 * Checks the revocation endpoint through the Revoke helper, which posts a token with HTTP Basic
 * credentials. Revoking either the access or the refresh token answers 200 with an empty body, and
 * afterwards the refresh token no longer works. Clients without revocation, and credentials that
 * cannot be split into id and secret, are refused with the status and error asserted.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Oidc")]
    public class OidcRevocationTests
    {
        private static Response Revoke(string token, string client = "webapp", string secret = Oidc.WebAppSecret)
        {
            return new Browser(Oidc.Site).Post("http://localhost/OidcRevocation.aspx", new NameValueCollection { { "token", token } }, Oidc.Basic(client, secret));
        }

        [Fact]
        public void Revoking_an_access_or_refresh_token_withdraws_the_consent_behind_it()
        {
            // Each kind gets its own fresh tokens, because a revocation would otherwise spoil the
            // next round.
            foreach (var kind in new[] { "access_token", "refresh_token" })
            {
                var tokens = Oidc.CodeFlow(Oidc.Site, "openid%20offline_access");

                var response = Revoke((string)tokens[kind]);

                Assert.Equal(200, response.Status);
                Assert.Equal("", response.Body);
                // Whichever kind was revoked, the refresh grant must then fail with invalid_grant.
                var refresh = Oidc.Token(Oidc.Site, new NameValueCollection { { "grant_type", "refresh_token" }, { "refresh_token", (string)tokens["refresh_token"] } }, Oidc.Basic("webapp", Oidc.WebAppSecret));
                Assert.Equal("invalid_grant", (string)JObject.Parse(refresh.Body)["error"]);
            }
        }

        [Fact]
        public void Revocation_is_refused_for_a_client_without_it_or_without_readable_credentials()
        {
            var refreshToken = (string)Oidc.CodeFlow(Oidc.Site, "openid%20offline_access")["refresh_token"];

            // The service client authenticates correctly but may not revoke, so the answer is 401
            // unauthorized_client.
            var withoutRevocation = Revoke(refreshToken, "service", Oidc.ServiceSecret);
            Assert.Equal(401, withoutRevocation.Status);
            Assert.Equal("unauthorized_client", (string)JObject.Parse(withoutRevocation.Body)["error"]);

            // The Basic value encodes only the client id with no colon, so no id and secret can be
            // split from it; this must give 400 invalid_request rather than 401.
            var headers = new NameValueCollection { { "Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("webapp")) } };
            var withoutColon = new Browser(Oidc.Site).Post("http://localhost/OidcRevocation.aspx", new NameValueCollection { { "token", refreshToken } }, headers);
            Assert.Equal(400, withoutColon.Status);
            Assert.Equal("invalid_request", (string)JObject.Parse(withoutColon.Body)["error"]);
        }
    }
}

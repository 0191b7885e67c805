/*
 * Checks the userinfo endpoint. A token from the code flow with openid and profile must give the
 * subject's claims, whether it arrives as a Bearer header or as a form field. A missing, malformed
 * or changed token is refused with 400 invalid_token, and so is a client-credentials token without
 * a subject.
 */
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Oidc")]
    public class OidcUserInfoTests
    {
        [Fact]
        public void Userinfo_answers_the_subjects_claims_for_the_scopes_of_the_token()
        {
            var accessToken = (string)Oidc.CodeFlow(Oidc.Site, "openid%20profile")["access_token"];

            var byHeader = new Browser(Oidc.Site).Get("http://localhost/OidcUserInfo.aspx", new NameValueCollection { { "Authorization", "Bearer " + accessToken } });
            var byForm = new Browser(Oidc.Site).Post("http://localhost/OidcUserInfo.aspx", new NameValueCollection { { "access_token", accessToken } });

            foreach (var response in new[] { byHeader, byForm })
            {
                Assert.Equal(200, response.Status);
                var claims = JObject.Parse(response.Body);
                Assert.Equal("alice", (string)claims["sub"]);
                Assert.Equal("alice", (string)claims["preferred_username"]);
                Assert.Equal("Alice", (string)claims["given_name"]);
                Assert.Equal("Archer", (string)claims["family_name"]);
                // email is absent because that scope was not requested, and auth_time is not
                // returned here.
                Assert.Null(claims["email"]);
                Assert.Null(claims["auth_time"]);
            }
        }

        [Fact]
        public void Userinfo_refuses_a_missing_changed_or_subjectless_token()
        {
            var accessToken = (string)Oidc.CodeFlow(Oidc.Site, "openid%20email")["access_token"];
            var clientToken = (string)JObject.Parse(Oidc.Token(Oidc.Site, new NameValueCollection { { "grant_type", "client_credentials" }, { "scope", "api" } }, Oidc.Basic("service", Oidc.ServiceSecret)).Body)["access_token"];

            // The cases are an empty token, text that is not a token, a changed token and a valid
            // token that has no subject; each one must give 400 invalid_token.
            foreach (var token in new[] { "", "not-a-token", Oidc.Tampered(accessToken), clientToken })
            {
                var response = new Browser(Oidc.Site).Post("http://localhost/OidcUserInfo.aspx", new NameValueCollection { { "access_token", token } });
                Assert.Equal(400, response.Status);
                Assert.Equal("invalid_token", (string)JObject.Parse(response.Body)["error"]);
            }
        }
    }
}

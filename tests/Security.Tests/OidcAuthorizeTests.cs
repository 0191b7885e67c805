using System;
using System.Collections.Specialized;
using System.Web;
using Xunit;

namespace Security.Tests
{
    [Collection("Oidc")]
    public class OidcAuthorizeTests
    {
        [Fact]
        public void Code_flow_goes_through_the_sign_in_and_the_code_gives_the_tokens()
        {
            var query = Oidc.CodeQuery + "openid%20profile%20offline_access";
            var anonymous = new Browser(Oidc.Site).Get("http://localhost/OidcAuthorize.aspx?" + query);
            Assert.Equal(302, anonymous.Status);
            var signIn = new Uri(new Uri("http://localhost/OidcAuthorize.aspx"), anonymous.Header("Location"));
            Assert.Equal("/NorsaNo.aspx", signIn.AbsolutePath);
            Assert.Equal(HttpUtility.ParseQueryString(query).ToString(), HttpUtility.ParseQueryString(signIn.Query).ToString());

            var answer = Oidc.Authorize(Oidc.SignedIn(Oidc.Site), query);
            Assert.Equal("s1", answer["state"]);
            Assert.NotEmpty(answer["session_state"]);

            var response = Oidc.Token(Oidc.Site, new NameValueCollection { { "grant_type", "authorization_code" }, { "code", answer["code"] }, { "redirect_uri", Oidc.Callback } }, Oidc.Basic("webapp", Oidc.WebAppSecret));
            Assert.Equal(200, response.Status);
            var tokens = Newtonsoft.Json.Linq.JObject.Parse(response.Body);
            Assert.NotEmpty((string)tokens["refresh_token"]);
            Assert.Equal("alice", (string)Oidc.Payload((string)tokens["access_token"])["sub"]);
            var id = Oidc.Payload((string)tokens["id_token"]);
            Assert.Equal("alice", (string)id["sub"]);
            Assert.Equal("webapp", (string)id["aud"]);
            Assert.Equal("n1", (string)id["nonce"]);
            Assert.Equal("Alice", (string)id["given_name"]);
            Assert.Equal(Oidc.HalfHash((string)tokens["access_token"]), (string)id["at_hash"]);
        }
    }
}

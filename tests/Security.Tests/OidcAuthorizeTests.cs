/*
 * Drives the authorization endpoint through a simulated browser and checks each kind of answer it
 * gives. It covers the redirect to sign-in for an anonymous request, the code, implicit and hybrid
 * response types with their hash claims, the form_post page, the renewed sign-in cookie under
 * max_age, and errors that are either shown or sent back. The first test walks the multi-step
 * sign-in page by hand and then redeems the code at the token endpoint. The other tests start from
 * the helper's signed-in browser and read the answer parameters that Authorize returns. Sharing
 * the "Oidc" collection keeps these tests from running in parallel with the other classes in that
 * collection.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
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
            // CodeQuery supplies the other parameters, including the state s1 and nonce n1 checked
            // below, and is completed by the scope value; %20 separates the three scopes.
            var query = Oidc.CodeQuery + "openid%20profile%20offline_access";
            var browser = new Browser(Oidc.Site);
            // With no session cookie yet, the endpoint must answer 302 to the sign-in page rather
            // than issue a code.
            var anonymous = browser.Get("http://localhost/OidcAuthorize.aspx?" + query);
            Assert.Equal(302, anonymous.Status);
            // The Location may be relative, so it is resolved against the endpoint's own address
            // before its path and query are read.
            var signIn = new Uri(new Uri("http://localhost/OidcAuthorize.aspx"), anonymous.Header("Location"));
            Assert.Equal("/NorsaNo.aspx", signIn.AbsolutePath);
            // Both sides go through ParseQueryString and back to text, so the comparison is of
            // parameters, not of their raw encoding (for example %20 against +); the whole
            // authorization request must travel unchanged to the sign-in page.
            Assert.Equal(HttpUtility.ParseQueryString(query).ToString(), HttpUtility.ParseQueryString(signIn.Query).ToString());

            // The sign-in page signs alice in (user id, PIN, password), then goes on to the authorization.
            browser.Get(signIn.ToString());
            browser.Post(signIn.ToString(), new NameValueCollection { { "user", "alice" } });
            browser.Post(signIn.ToString(), new NameValueCollection { { "method", "PIN" } });
            browser.Post(signIn.ToString(), new NameValueCollection { { "code", "2468" } });
            // Only the last step, the password, is expected to finish the sign-in; the earlier
            // posts' answers are not checked.
            var signedIn = browser.Post(signIn.ToString(), new NameValueCollection { { "password", "Alice-Passw0rd" } });
            Assert.Equal(302, signedIn.Status);
            var next = signedIn.Header("Location");
            // The relative redirect must lead back to the authorization endpoint with the original
            // query, so the flow resumes where it stopped.
            Assert.StartsWith("OidcAuthorize.aspx?", next);
            Assert.Equal(HttpUtility.ParseQueryString(query).ToString(), HttpUtility.ParseQueryString(next.Substring(next.IndexOf('?'))).ToString());

            Assert.StartsWith("OidcAuthorize.aspx?", browser.Get(signIn.ToString()).Header("Location"));   // signed in: straight on

            // The answer's state must echo the request's s1, and session_state must be present and
            // non-empty.
            var answer = Oidc.Authorize(browser, query);
            Assert.Equal("s1", answer["state"]);
            Assert.NotEmpty(answer["session_state"]);

            // The redirect_uri must be the one used in the authorization request, and the client
            // authenticates with HTTP Basic.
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
            // at_hash binds the access token to the ID token; the expected value is computed from
            // the access token by the same HalfHash helper.
            Assert.Equal(Oidc.HalfHash((string)tokens["access_token"]), (string)id["at_hash"]);
        }
    
        [Fact]
        public void Id_tokens_of_the_implicit_and_hybrid_flows_hash_what_comes_with_them()
        {
            // The hybrid request below sends no state, so its answer is read only for the code and
            // the ID token.
            var browser = Oidc.SignedIn(Oidc.Site);

            var implicitAnswer = Oidc.Authorize(browser, "response_type=id_token%20token&client_id=webapp&redirect_uri=" + Oidc.Callback + "&scope=openid&state=s2&nonce=n2");
            Assert.Equal("s2", implicitAnswer["state"]);
            Assert.Equal("Bearer", implicitAnswer["token_type"]);
            var id = Oidc.Payload(implicitAnswer["id_token"]);
            Assert.Equal("n2", (string)id["nonce"]);
            // In the implicit flow an access token comes back with the ID token, so the ID token
            // carries at_hash and, having no code, no c_hash.
            Assert.Equal(Oidc.HalfHash(implicitAnswer["access_token"]), (string)id["at_hash"]);
            Assert.Null(id["c_hash"]);

            var hybridAnswer = Oidc.Authorize(browser, "response_type=code%20id_token&client_id=webapp&redirect_uri=" + Oidc.Callback + "&scope=openid&nonce=n3");
            id = Oidc.Payload(hybridAnswer["id_token"]);
            // In the hybrid "code id_token" case the opposite holds: c_hash covers the code, and
            // there is neither an access token nor at_hash.
            Assert.Equal(Oidc.HalfHash(hybridAnswer["code"]), (string)id["c_hash"]);
            Assert.Null(id["at_hash"]);
            Assert.Null(hybridAnswer["access_token"]);
        }

        [Fact]
        public void Form_post_answers_with_a_page_that_posts_the_code_to_the_client()
        {
            // With response_mode=form_post the answer is a 200 page whose hidden fields carry the
            // parameters, not a redirect.
            var response = Oidc.SignedIn(Oidc.Site).Get("http://localhost/OidcAuthorize.aspx?" + Oidc.CodeQuery + "openid&response_mode=form_post");

            Assert.Equal(200, response.Status);
            Assert.Contains("<form method=\"post\" action=\"" + Oidc.Callback + "\">", response.Body);
            Assert.Contains("<input type=\"hidden\" name=\"code\" value=\"", response.Body);
            Assert.Contains("<input type=\"hidden\" name=\"state\" value=\"s1\" />", response.Body);
        }

        [Fact]
        public void A_sign_in_time_older_than_max_age_is_renewed_in_an_http_only_cookie()
        {
            var browser = Oidc.SignedIn(Oidc.Site);
            Oidc.Authorize(browser, Oidc.CodeQuery + "openid");
            // Waits over a second so that max_age=1 on the next request finds the sign-in time too
            // old.
            Thread.Sleep(1500);

            var renewed = browser.Get("http://localhost/OidcAuthorize.aspx?" + Oidc.CodeQuery + "openid&max_age=1");

            // Single fails unless exactly one Set-Cookie for the sign-in cookie is sent; that
            // cookie must carry HttpOnly.
            Assert.Contains("HttpOnly", renewed.Headers.Single(h => h.Key == "Set-Cookie" && h.Value.StartsWith("sa_opathn.NorsaNo1=")).Value);
        }

        [Theory]
        [InlineData("response_type=code&client_id=webapp&redirect_uri=http://127.0.0.1:8080/other&scope=openid", "unauthorized_client")]
        [InlineData("response_type=code&client_id=webapp&redirect_uri=http://sso.example/callback&scope=openid", "invalid_request")]
        [InlineData("response_type=code&client_id=unknown&redirect_uri=http://127.0.0.1:8080/callback&scope=openid", "invalid_request")]
        public void Requests_from_an_untrusted_client_or_address_are_shown_not_redirected(string query, string error)
        {
            // When the client or its redirect address does not check out, sending the error there
            // is not done: the answer is a 400 page with the error as its heading and no Location.
            var response = Oidc.SignedIn(Oidc.Site).Get("http://localhost/OidcAuthorize.aspx?" + query);

            Assert.Equal(400, response.Status);
            Assert.Null(response.Header("Location"));
            Assert.Contains("<h1>" + error + "</h1>", response.Body);
        }

        [Theory]
        [InlineData("response_type=code%20token&state=s9", "invalid_request")]
        [InlineData("response_type=unknown&state=s9&scope=openid", "unsupported_response_type")]
        [InlineData("response_type=code&state=s9&scope=openid%20unknown", "invalid_scope")]
        [InlineData("response_type=code&state=s9&scope=openid&max_age=-1", "invalid_request")]
        [InlineData("response_type=id_token&state=s9&scope=openid", "invalid_request")]
        [InlineData("response_type=id_token%20token&state=s9&scope=openid&nonce=n9&response_mode=query", "unsupported_response_type")]
        public void Invalid_requests_of_a_trusted_client_go_back_to_it_with_the_error(string query, string error)
        {
            // client_id and redirect_uri are appended so each case varies only in the request
            // parameters; all cases must redirect back with state s9 and no code, whether the
            // fault is a missing scope, a bad response type or scope, a negative max_age, a
            // missing nonce, or implicit tokens asked for in the query.
            var answer = Oidc.Authorize(Oidc.SignedIn(Oidc.Site), query + "&client_id=webapp&redirect_uri=" + Oidc.Callback);

            Assert.Equal(error, answer["error"]);
            Assert.Equal("s9", answer["state"]);
            Assert.Null(answer["code"]);
        }
    }
}

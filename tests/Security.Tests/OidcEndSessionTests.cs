/*
 * Checks that the end-session endpoint ends the session only when the id_token_hint verifies for
 * the signed-in user. A valid hint clears the session cookies and redirects to the post-logout
 * address. A changed hint, or one issued for another user, shows a confirmation page and leaves
 * the cookies in place. Each test gets an ID token through the code flow first and then signs in a
 * separate browser.
 */
using Xunit;

namespace Security.Tests
{
    [Collection("Oidc")]
    public class OidcEndSessionTests
    {
        /// <summary>
        /// The prefix ends with id_token_hint=, so each test appends its token text directly.
        /// </summary>
        private const string Page = "http://localhost/OidcEndSession.aspx?post_logout_redirect_uri=" + Oidc.Callback + "&id_token_hint=";

        [Fact]
        public void End_session_with_a_valid_hint_clears_the_session_cookies_and_returns_to_the_client()
        {
            var idToken = (string)Oidc.CodeFlow(Oidc.Site, "openid")["id_token"];
            var browser = Oidc.SignedIn(Oidc.Site);

            var response = browser.Get(Page + idToken);

            Assert.Equal(302, response.Status);
            Assert.Equal(Oidc.Callback, response.Header("Location"));
            // Both session cookies must be gone from the browser after a verified hint.
            Assert.DoesNotContain("sa_auth", browser.Cookies.Keys);
            Assert.DoesNotContain("sa_postauth", browser.Cookies.Keys);
        }

        [Fact]
        public void A_hint_that_fails_shows_the_confirmation_and_keeps_the_session()
        {
            var idToken = (string)Oidc.CodeFlow(Oidc.Site, "openid")["id_token"];
            var browser = Oidc.SignedIn(Oidc.Site);

            var changed = browser.Get(Page + Oidc.Tampered(idToken));
            Assert.Equal(200, changed.Status);
            Assert.Contains("could not be confirmed", changed.Body);
            // A hint that fails to verify gets no return link, whereas a verified hint for another
            // user (below) does.
            Assert.DoesNotContain("Return to the application", changed.Body);

            // The third CodeFlow argument gets an ID token issued for a different user than the
            // one signed in.
            var othersToken = browser.Get(Page + (string)Oidc.CodeFlow(Oidc.Site, "openid", "frank")["id_token"]);
            Assert.Contains("could not be confirmed", othersToken.Body);
            Assert.Contains("<a href=\"" + Oidc.Callback + "\">Return to the application</a>", othersToken.Body);

            // Neither failed hint may remove the session cookies.
            Assert.Contains("sa_auth", browser.Cookies.Keys);
            Assert.Contains("sa_postauth", browser.Cookies.Keys);
        }
    }
}

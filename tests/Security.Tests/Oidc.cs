using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The OpenID Connect tests run one after another on their own copy of the site, whose users'
    /// consents no other test changes.
    /// </summary>
    [CollectionDefinition("Oidc")]
    public class OidcCollection
    {
    }

    /// <summary>
    /// What the OpenID Connect tests do on a site: as a client of web.config's realm, and as a
    /// browser signed in by the sign-in page.
    /// </summary>
    public static class Oidc
    {
        public const string Callback = "http://127.0.0.1:8080/callback";
        public const string WebAppSecret = "lcWbDIsjDPp5P45cRkq0YaDV2fmP0UQtQiAobnHUtrE=";
        public const string ServiceSecret = "zMzkuqo3I732bC9pKOGhLf2M8xs3ERuLR9f2RtwVyZs=";
        public const string CodeQuery = "response_type=code&client_id=webapp&redirect_uri=" + Callback + "&state=s1&nonce=n1&scope=";

        private static Site _site;

        public static Site Site
        {
            get { return _site ?? (_site = Start()); }
        }

        /// <summary>
        /// A new copy of the site (see Site.Start) that signs with the tests' certificate.
        /// </summary>
        public static Site Start(Action<XDocument> edit = null)
        {
            Certificates.InstallSigningCertificate();
            return Site.Start(edit);
        }

        public static NameValueCollection Basic(string clientId, string secret)
        {
            return new NameValueCollection { { "Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + secret)) } };
        }

        /// <summary>
        /// A browser that the sign-in page signed the user in: its post-authentication and forms
        /// authentication cookies.
        /// </summary>
        public static Browser SignedIn(Site site, string user = "alice")
        {
            var cookies = site.Run(() =>
            {
                var id = (string)AppDomain.CurrentDomain.GetData("user");
                var ticket = new FormsAuthenticationTicket(Convert.ToInt16(NorsaNo.Environment.ApplianceEnvironment.SharedSecret), id, DateTime.Now, DateTime.Now.AddMinutes(30), false, "NorsaNo1," + id);
                return FormsAuthentication.Encrypt(ticket) + " " + FormsAuthentication.Encrypt(new FormsAuthenticationTicket(id, false, 30));
            }, user).Split(' ');
            var browser = new Browser(site);
            browser.Cookies["sa_postauth"] = cookies[0];
            browser.Cookies["sa_auth"] = cookies[1];
            return browser;
        }

        /// <summary>
        /// The parameters of the redirect that answers an authorization request (query or fragment).
        /// </summary>
        public static NameValueCollection Authorize(Browser browser, string query)
        {
            var response = browser.Get("http://localhost/OidcAuthorize.aspx?" + query);
            Assert.Equal(302, response.Status);
            var location = new Uri(response.Header("Location"));
            Assert.Equal(Callback, location.GetLeftPart(UriPartial.Path));
            return HttpUtility.ParseQueryString(location.Fragment.Length > 0 ? location.Fragment.Substring(1) : location.Query);
        }

        public static Response Token(Site site, NameValueCollection form, NameValueCollection headers = null)
        {
            return new Browser(site).Post("http://localhost/OidcToken.aspx", form, headers);
        }

        /// <summary>
        /// The user's tokens by the authorization code flow for these scopes.
        /// </summary>
        public static JObject CodeFlow(Site site, string scope, string user = "alice")
        {
            var code = Authorize(SignedIn(site, user), CodeQuery + scope)["code"];
            var response = Token(site, new NameValueCollection { { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", Callback } }, Basic("webapp", WebAppSecret));
            Assert.Equal(200, response.Status);
            return JObject.Parse(response.Body);
        }

        public static JObject Payload(string jwt)
        {
            return JObject.Parse(Encoding.UTF8.GetString(Jose.Base64Url.Decode(jwt.Split('.')[1])));
        }

        /// <summary>
        /// The at_hash or c_hash of a token or code: the left half of its SHA-256, base64url.
        /// </summary>
        public static string HalfHash(string value)
        {
            var half = new byte[16];
            using (var sha = SHA256.Create())
                Array.Copy(sha.ComputeHash(Encoding.ASCII.GetBytes(value)), half, 16);
            return Jose.Base64Url.Encode(half);
        }

        /// <summary>
        /// The token with another signature (its last character changed).
        /// </summary>
        public static string Tampered(string jwt)
        {
            return jwt.Substring(0, jwt.Length - 2) + (jwt[jwt.Length - 2] == 'A' ? "B" : "A") + jwt.Substring(jwt.Length - 1);
        }
    }
}

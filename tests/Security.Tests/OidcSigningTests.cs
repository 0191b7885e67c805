/*
 * Checks how issued tokens are signed and encrypted. PublishedKey builds a public RSA key from the
 * site's JWKS and verifies RS256 tokens against it. A site set to HS256 signs with the client
 * secret and still accepts its own token at userinfo. A client with a jwksUri gets an encrypted
 * token: the test serves one JWKS response from a local HttpListener, decrypts the token with the
 * client key and verifies the inner token with the published key. A site with a negative
 * access-token lifetime shows userinfo refusing the token while end session still accepts the ID
 * token as a hint.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Jose;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Oidc")]
    public class OidcSigningTests
    {
        private static RSACryptoServiceProvider PublishedKey(Site site)
        {
            // Single requires the JWKS to publish exactly one key.
            var key = JObject.Parse(new Browser(site).Get("http://localhost/.well-known/jwks").Body)["keys"].Single();
            var rsa = new RSACryptoServiceProvider();
            // Only the modulus and exponent are set, so the provider holds a public key that can
            // verify but not sign.
            rsa.ImportParameters(new RSAParameters { Modulus = Base64Url.Decode((string)key["n"]), Exponent = Convert.FromBase64String((string)key["e"]) });
            return rsa;
        }

        [Fact]
        public void RS256_tokens_verify_against_the_published_keys()
        {
            var tokens = Oidc.CodeFlow(Oidc.Site, "openid");
            var key = PublishedKey(Oidc.Site);

            foreach (var token in new[] { (string)tokens["access_token"], (string)tokens["id_token"] })
            {
                // Headers reads the header without checking the signature; Decode then verifies it
                // with the given key and algorithm, and a failed check ends the test with an
                // exception.
                Assert.Equal("RS256", (string)JWT.Headers(token)["alg"]);
                Assert.Equal("alice", (string)JObject.Parse(JWT.Decode(token, key, JwsAlgorithm.RS256))["sub"]);
            }
        }

        [Fact]
        public void HS256_tokens_verify_against_the_client_secret_and_are_accepted_back()
        {
            var site = Oidc.Start(config => config.Descendants("realm").Single().SetAttributeValue("signingAlgorithm", "HS256"));
            var tokens = Oidc.CodeFlow(site, "openid%20profile");

            foreach (var token in new[] { (string)tokens["access_token"], (string)tokens["id_token"] })
                Assert.Equal("alice", (string)JObject.Parse(JWT.Decode(token, Convert.FromBase64String(Oidc.WebAppSecret), JwsAlgorithm.HS256))["sub"]);
            // The same HS256 access token must be accepted back by the userinfo endpoint.
            var userInfo = new Browser(site).Get("http://localhost/OidcUserInfo.aspx", new NameValueCollection { { "Authorization", "Bearer " + tokens["access_token"] } });
            Assert.Equal("Alice", (string)JObject.Parse(userInfo.Body)["given_name"]);
        }

        [Fact]
        public void A_client_with_encrypted_tokens_gets_them_encrypted_to_the_key_at_its_jwks_address()
        {
            var clientKey = new RSACryptoServiceProvider(2048);
            var parameters = clientKey.ExportParameters(false);
            // Both keys share the same material, but only the second is marked for encryption with
            // kid "client-key"; the asserted kid shows which one the server chose.
            var jwks = new JObject { { "keys", new JArray { new JObject { { "kty", "RSA" }, { "kid", "other" }, { "n", Base64Url.Encode(parameters.Modulus) }, { "e", Base64Url.Encode(parameters.Exponent) } },
                new JObject { { "kty", "RSA" }, { "use", "enc" }, { "kid", "client-key" }, { "n", Base64Url.Encode(parameters.Modulus) }, { "e", Base64Url.Encode(parameters.Exponent) } } } } };
            // Binding to port 0 lets the system pick a free port; the probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            // GetContext is called once, so exactly one request, the key fetch, gets the JWKS.
            var served = Task.Run(() =>
            {
                var context = listener.GetContext();
                var body = Encoding.UTF8.GetBytes(jwks.ToString());
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            // Only the client with id "secure" gets the jwksUri, which points at the listener
            // started above.
            var site = Oidc.Start(config => config.Descendants("client").Single(c => (string)c.Attribute("id") == "secure").SetAttributeValue("jwksUri", address + "jwks"));

            var response = Oidc.Token(site, new NameValueCollection { { "grant_type", "client_credentials" }, { "scope", "api" } }, Oidc.Basic("secure", "hbno4lddoVJ7dibeholOSez5mXb2r9yqhW9E9g486n6="));
            // Wait returns true only if the serving task finished within five seconds, which
            // requires the server to have fetched the keys during the token request.
            listener.Stop();

            Assert.True(served.Wait(5000));
            var token = (string)JObject.Parse(response.Body)["access_token"];
            // The outer token is a JWE: RSA-OAEP wraps the key and A256GCM encrypts the content.
            var header = JWT.Headers(token);
            Assert.Equal("client-key", (string)header["kid"]);
            Assert.Equal("RSA-OAEP", (string)header["alg"]);
            Assert.Equal("A256GCM", (string)header["enc"]);
            // The registration changes the library's process-wide default settings, so A256GCM
            // decryption can use this AES-GCM implementation.
            JWT.DefaultSettings.RegisterJwe(JweEncryption.A256GCM, new NorsaNo.Web.AesGcmJwe());
            // Decryption with the private client key yields the inner signed token, which is then
            // verified with the site's published key.
            var signed = JWT.Decode(token, clientKey);
            Assert.Equal("secure", (string)JObject.Parse(JWT.Decode(signed, PublishedKey(site), JwsAlgorithm.RS256))["client_id"]);
        }
    
        [Fact]
        public void Expired_tokens_are_refused_by_userinfo_yet_still_end_the_session()
        {
            // A lifetime of -1 makes each access token expire as it is issued.
            var site = Oidc.Start(config => config.Descendants("realm").Single().SetAttributeValue("accessTokenLifetime", "-1"));
            var tokens = Oidc.CodeFlow(site, "openid");

            var userInfo = new Browser(site).Get("http://localhost/OidcUserInfo.aspx", new NameValueCollection { { "Authorization", "Bearer " + tokens["access_token"] } });
            Assert.Equal("invalid_token", (string)JObject.Parse(userInfo.Body)["error"]);
            // The ID token from the same flow is still accepted as a hint, so the session ends
            // with a 302.
            var endSession = Oidc.SignedIn(site).Get("http://localhost/OidcEndSession.aspx?post_logout_redirect_uri=" + Oidc.Callback + "&id_token_hint=" + tokens["id_token"]);
            Assert.Equal(302, endSession.Status);
        }
    }
}

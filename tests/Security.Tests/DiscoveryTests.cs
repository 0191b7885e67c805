/*
 * Tests the .well-known endpoints: the OpenID Connect discovery metadata, the JWKS of the signing
 * certificate, and the error for any other action. Responses are parsed with Json.NET, and
 * web.config is edited through Site.Start to drop the issuer, drop the scopes' discoverability or
 * disable the realm.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void Metadata_publishes_the_endpoints_under_the_configured_issuer_else_under_the_request_address()
        {
            // The path is requested in mixed case with a .json suffix and still answers 200. The
            // request's own host and port, sso.example:8443, appear nowhere below because the
            // realm configures an issuer.
            var response = new Browser().Get("http://sso.example:8443/.well-known/OpenID-Configuration.json");

            Assert.Equal(200, response.Status);
            var doc = JObject.Parse(response.Body);
            Assert.Equal("http://127.0.0.1:8080", (string)doc["issuer"]);
            Assert.Equal("http://127.0.0.1:8080/NorsaNo.aspx", (string)doc["authorization_endpoint"]);
            Assert.Equal("http://127.0.0.1:8080/OidcToken.aspx", (string)doc["token_endpoint"]);
            Assert.Equal("http://127.0.0.1:8080/.well-known/jwks", (string)doc["jwks_uri"]);
            Assert.Equal(new[] { "openid", "profile", "email", "offline_access" }, doc["scopes_supported"].Select(s => (string)s));
            Assert.Contains("sub", doc["claims_supported"].Select(s => (string)s));

            // Without the issuer attribute, the endpoints are built from the request's scheme,
            // host and port.
            var site = Site.Start(config => config.Descendants("realm").Single().SetAttributeValue("issuer", null));
            doc = JObject.Parse(new Browser(site).Get("http://sso.example:8443/.well-known/openid-configuration").Body);
            Assert.Equal("http://sso.example:8443/NorsaNo.aspx", (string)doc["authorization_endpoint"]);
        }

        [Fact]
        public void Metadata_leaves_out_scopes_when_none_is_discoverable()
        {
            // Removing isDiscoverable from every scope drops scopes_supported altogether rather
            // than publishing an empty list.
            var site = Site.Start(config => config.Descendants("scope").Attributes("isDiscoverable").Remove());

            var doc = JObject.Parse(new Browser(site).Get("http://sso.example/.well-known/openid-configuration").Body);

            Assert.Equal("http://127.0.0.1:8080", (string)doc["issuer"]);
            Assert.Null(doc["scopes_supported"]);
        }

        [Fact]
        public void Disabled_realm_answers_with_an_error_instead_of_metadata()
        {
            // A disabled realm still answers JSON, with the message under "server_error".
            var site = Site.Start(config => config.Descendants("realm").Single().SetAttributeValue("enabled", "false"));

            var body = new Browser(site).Get("http://sso.example/.well-known/openid-configuration").Body;

            Assert.Equal("Endpoint is disabled", (string)JObject.Parse(body)["server_error"]);
        }

        [Fact]
        public void Jwks_publishes_the_signing_certificate_found_by_serial()
        {
            // Installs the certificate into the machine store, where the site looks it up by
            // serial.
            var cert = Certificates.InstallSigningCertificate();

            var response = new Browser().Get("http://sso.example/.well-known/jwks");

            Assert.Equal(200, response.Status);
            var key = JObject.Parse(response.Body)["keys"].Single();
            // kid and x5t are both the base64url of the certificate hash, the SHA-1 thumbprint
            // that GetCertHash returns.
            var thumbprint = Base64Url(cert.GetCertHash());
            Assert.Equal(thumbprint, (string)key["kid"]);
            Assert.Equal(thumbprint, (string)key["x5t"]);
            // x5c holds the DER bytes in standard base64, with padding, not base64url.
            Assert.Equal(Convert.ToBase64String(cert.RawData), (string)key["x5c"].Single());
            var rsa = ((RSA)cert.PublicKey.Key).ExportParameters(false);
            Assert.Equal(Base64Url(rsa.Modulus), (string)key["n"]);
            Assert.Equal("RSA", (string)key["kty"]);
        }

        [Fact]
        public void Unknown_action_is_an_invalid_request()
        {
            var response = new Browser().Get("http://sso.example/.well-known/other");

            Assert.Equal(400, response.Status);
            Assert.Equal("invalid_request", (string)JObject.Parse(response.Body)["error"]);
        }

        /// <summary>
        /// Standard base64 made URL-safe: for example, bytes FB FF give "+/8=", which becomes
        /// "-_8".
        /// </summary>
        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }
}

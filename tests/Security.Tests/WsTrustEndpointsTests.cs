/*
 * Tests of Endpoints, which builds the WS-Trust and WS-Federation addresses from a base URL. With
 * WSTrustRewriteEndpoint set, the host is lower-cased, the WS-Trust 1.3 username address uses
 * http, and the other addresses keep https. Only the two windows-transport addresses have the
 * host's second label replaced by the setting. Without the setting, they keep the base host. The
 * second test ties every configured endpoint name to its own path under wstrust.svc, and sends any
 * other name to the metadata exchange.
 */
using System;
using System.Configuration;
using System.Linq;
using MFA.Utilities;
using NorsaNo.IdentityModel;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The published WS-Trust and WS-Federation addresses.
    /// </summary>
    public class WsTrustEndpointsTests
    {
        [Fact]
        public void Addresses_are_published_for_the_base_url_with_windows_transport_under_the_rewritten_host_if_one_is_set()
        {
            Site.WithSettings("WSTrustRewriteEndpoint", "winauth").Run(() =>
            {
                var endpoints = new Endpoints("https://sso.NorsaNo1.example/idp");
                // The username endpoint for WS-Trust 1.3 is published over http, although the base
                // URL is https.
                Assert.Equal("http://sso.norsano1.example/idp/webservice/wstrust.svc/13/username", endpoints.WSTrust13Username.AbsoluteUri);
                Assert.Equal("https://sso.norsano1.example/idp/webservice/wstrust.svc/2005/usernamemixed", endpoints.WSTrust05UsernameMixed.AbsoluteUri);
                // Only the windows-transport addresses take the rewritten host:
                // sso.norsano1.example becomes sso.winauth.example.
                Assert.Equal("https://sso.winauth.example/idp/webservice/wstrust.svc/2005/windowstransport", endpoints.WSTrust05WindowsTransport.AbsoluteUri);
                Assert.Equal("https://sso.winauth.example/idp/webservice/wstrust.svc/13/windowstransport", endpoints.WSTrust13WindowsTransport.AbsoluteUri);
                Assert.Equal("https://sso.norsano1.example/idp/webservice/wstrust.svc/mex", endpoints.WSTrustMex.AbsoluteUri);
                // The WS-Federation address takes its authority from the request URL
                // (idp.example), not from the base URL, and uses https although the request is
                // http.
                Assert.Equal("https://idp.example", endpoints.WSFederation.GetLeftPart(UriPartial.Authority));
                // The lambda returns a value because this form of Run takes a function together
                // with the request URL.
                return 0;
            }, url: "http://idp.example/NorsaNo.aspx");
            Site.Default.Run(() => Assert.Equal("https://sso.norsano1.example/idp/webservice/wstrust.svc/13/windowstransport",
                new Endpoints("https://sso.NorsaNo1.example/idp").WSTrust13WindowsTransport.AbsoluteUri));
        }

        [Fact]
        public void Every_configured_endpoint_name_has_its_own_address_and_other_names_the_metadata_exchange()
        {
            Site.Default.Run(() =>
            {
                var endpoints = new Endpoints("https://sso.example/idp");
                var section = (WsTrustEndpointsSection)ConfigurationManager.GetSection("wsTrustEndpointsSection");
                var names = section.Endpoints.Cast<EndpointElement>().Select(e => e.Name).ToList();
                Assert.Contains("Username13", names);
                foreach (var name in names)
                {
                    // No configured name may resolve to the metadata exchange path, or it would be
                    // indistinguishable from an unknown name.
                    Assert.NotEqual(Endpoints.Path.Mex, Endpoints.Path.LookupAddress(name));
                    // Each endpoint's absolute path is the base path, then webservice/wstrust.svc,
                    // then the looked-up address.
                    Assert.Equal("/idp/webservice/wstrust.svc" + Endpoints.Path.LookupAddress(name), endpoints.LookupEndpointPath(name).AbsolutePath);
                }
                // Name lookup is case-sensitive: the lower-case form of the configured Username13
                // is unknown and resolves to the metadata exchange.
                Assert.Equal(Endpoints.Path.Mex, Endpoints.Path.LookupAddress("username13"));
                Assert.Equal(endpoints.WSTrustMex, endpoints.LookupEndpointPath("username13"));
            });
        }
    }
}

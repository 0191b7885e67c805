/*
 * Checks the claims built from directory settings for SAML tokens, and the issuer chosen from a
 * user's UPN suffix. Each test runs its assertions inside a hosted site's application domain
 * through Site.Run. The site is either the shared default one or a fresh copy whose appSettings
 * the test overrides. Claims flattens an identity into comparable "type=value" strings. Populated
 * starts from a Forms identity that holds only a Name claim, so the claims added after it can be
 * seen in order.
 */
using System;
using System.Linq;
using System.Security.Claims;
using NorsaNo.IdentityModel;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The claims of SAML tokens, made from the settings for a user of the directory.
    /// </summary>
    public class SamlSettingsTests
    {
        /// <summary>
        /// Claim property key that holds the SAML name identifier format; the tests read it to
        /// check that format.
        /// </summary>
        private const string Format = "http://schemas.xmlsoap.org/ws/2005/05/identity/claimproperties/format";
        private const string NameId = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";

        /// <summary>
        /// The claims as "type=value", with the well-known claim types by their last part.
        /// </summary>
        private static string[] Claims(ClaimsIdentity identity)
        {
            // Only the xmlsoap claims prefix is cut, so ClaimTypes.Name becomes "name" while types
            // in other namespaces such as urn:groups stay whole. Claim order is kept, so the
            // asserts compare order as well as content.
            return identity.Claims.Select(c => c.Type.Replace("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/", "") + "=" + c.Value).ToArray();
        }

        private static ClaimsIdentity Populated(string name)
        {
            // The Name claim is added first, so after population the expected lists begin with
            // "name=" and the SAML claims follow it.
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, "Forms");
            SASetting.PopulateClaimsIdentity(identity);
            return identity;
        }

        [Fact]
        public void A_directory_user_gets_the_name_id_and_a_claim_per_configured_attribute()
        {
            Site.Default.Run(() =>
            {
                // Expected order is the name identifier first, then one claim for each of alice's
                // configured attributes.
                var identity = SASetting.GetClaimsIdentity("alice");
                Assert.Equal(new[] { "nameidentifier=alice", "emailaddress=alice@example.test", "givenname=Alice", "surname=Archer" }, Claims(identity));
                Assert.Equal("urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified", identity.Claims.First().Properties[Format]);

                var populated = Populated("alice");
                Assert.Equal(new[] { "name=alice", "nameidentifier=alice", "emailaddress=alice@example.test", "givenname=Alice", "surname=Archer" }, Claims(populated));
                // In the populated identity the name identifier is no longer the first claim, so
                // it is looked up by type instead.
                Assert.Equal("urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified", populated.FindFirst(NameId).Properties[Format]);
            });
        }

        [Fact]
        public void Name_id_and_attributes_take_the_formats_as_written_and_need_a_value_and_a_namespace()
        {
            // Attribute 3 has only a format, attribute 5 only a value, and attribute 7 a name and
            // a value but no namespace.
            var site = Site.WithSettings(
                "SAMLUserIDField", "9", "SAMLNameIDBase64Encoded", "true",
                "SAMLAttr1Name", "Groups", "SAMLAttr1NameSpace", "urn:groups", "SAMLAttr1Format", "GroupList", "SAMLAttr1Value", "21", "GlobalAuxID1", "Staff;Admins,Ops;",
                "SAMLAttr2NameSpace", "urn:teams", "SAMLAttr2Format", "grouplist", "SAMLAttr2Value", "22", "GlobalAuxID2", "x,y",
                "SAMLAttr3Format", "Base64Encoded",
                "SAMLAttr5Value", "4",
                "SAMLAttr7Name", "No namespace", "SAMLAttr7Value", "1");
            site.Run(() =>
            {
                // GroupList applied to "Staff;Admins,Ops;" splits on semicolons only, so
                // "Admins,Ops" stays whole and the trailing empty part gives no claim. The
                // lower-case grouplist applied to "x,y" splits on the comma. The name identifier
                // and givenname are expected in Base64 form.
                var expected = new[] { "nameidentifier=QS0xMDAx", "urn:groups=Staff", "urn:groups=Admins,Ops", "urn:teams=x", "urn:teams=y", "givenname=QWxpY2U=" };
                Assert.Equal(expected, Claims(SASetting.GetClaimsIdentity(@"CORP\Alice")));
                Assert.Equal(new[] { "name=CORP\\Alice" }.Concat(expected), Claims(Populated(@"CORP\Alice")));
                // GetBase64Value encodes a GUID string from the bytes of Guid.ToByteArray, whose
                // first three groups are little-endian, not from the text's characters.
                Assert.Equal(Convert.ToBase64String(new Guid("6f1c7a52-3d7e-4c1b-9a0e-2b8f5d4e6a10").ToByteArray()), SAEnvironment.GetBase64Value("6f1c7a52-3d7e-4c1b-9a0e-2b8f5d4e6a10"));
            });
        }

        [Fact]
        public void The_issuer_is_mapped_from_the_upn_suffix_when_dynamic_issuers_are_on()
        {
            // The list pairs an issuer with a suffix using '|' and separates the pairs with
            // commas. The second pair has spaces and an upper-case suffix, yet alice still maps to
            // it.
            var site = Site.WithSettings("DynamicIssuerEnabled", "true", "DynamicIssuerUpnAttr", "7",
                "DynamicIssuerUPNList", "urn:issuer:other|other.test, urn:issuer:example | EXAMPLE.test");
            site.Run(() =>
            {
                Assert.Equal("urn:issuer:example", SASetting.GetIssuerFromUpnSuffix(@"CORP\Alice"));
                Assert.Equal("urn:issuer:example", SASetting.GetIssuerFromUpnSuffix(new ClaimsPrincipal(Populated("alice"))));
                // A UPN whose suffix is in no pair, a principal without an IssuerUPN claim, and a
                // UPN without '@' all give an empty string, not null.
                Assert.Equal("", SASetting.GetIssuerFromUpnSuffix(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("IssuerUPN", "x@unknown.test") }))));
                Assert.Equal("", SASetting.GetIssuerFromUpnSuffix(new ClaimsPrincipal(new ClaimsIdentity())));
                Assert.Equal("", SASetting.GetIssuerFromUpnSuffix(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("IssuerUPN", "alice") }))));
            });
            // With dynamic issuers off, or with the UPN read from attribute 9 instead of 7, the
            // same user maps to no issuer.
            Site.Default.Run(() => Assert.Equal("", SASetting.GetIssuerFromUpnSuffix("alice")));
            Site.WithSettings("DynamicIssuerEnabled", "true", "DynamicIssuerUpnAttr", "9").Run(() => Assert.Equal("", SASetting.GetIssuerFromUpnSuffix("alice")));
        }
    }
}

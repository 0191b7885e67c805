/*
 * Checks the WS-Trust request blocking engine by starting sites with edited blocking sections and
 * asking the engine about requests built from test headers. Blocking swaps the section's enabled
 * flag, condition and rules, and falls back to the default three rules when none are given. Valid
 * turns name/value pairs into request headers and runs IsRequestValid inside the site. The tests
 * cover address matching with exact addresses, wildcard octets and the forwarded list, partial and
 * case-insensitive header matching, the AND and OR conditions, and disabled blocking.
 */
using System;
using System.Collections.Specialized;
using System.Xml.Linq;
using NorsaNo.IdentityModel.RequestBlocking;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The request blocking of WS-Trust with rules of the site's requestBlockingSection: clients
    /// 10.1.2.3, 192.168.5.* and 172.16.*.* with application Outlook or Lync allowed, curl refused.
    /// </summary>
    public class RequestBlockingTests
    {
        /// <summary>
        /// The AND site with the default rules is started once, on first use, and then reused by
        /// every test that does not need its own configuration.
        /// </summary>
        private static readonly Lazy<Site> And = new Lazy<Site>(() => Blocking("true", "AND"));

        private static Site Blocking(string enabled, string condition, params XElement[] rules)
        {
            return Site.Start(config =>
            {
                var section = config.Root.Element("requestBlockingSection");
                section.SetAttributeValue("enabled", enabled);
                section.SetAttributeValue("condition", condition);
                // Passing no rules keeps the defaults: two allow rules, one for addresses and one
                // for applications, plus a deny rule for a user agent.
                section.Element("rules").ReplaceNodes(rules.Length > 0 ? rules : new[] {
                    Rule("IPAddress", "Allow", "10.1.2.3;192.168.5.*;172.16.*.*"),
                    Rule("Application", "Allow", "Outlook;Lync"),
                    Rule("UserAgent", "Deny", "curl") });
            });
        }

        private static XElement Rule(string type, string rule, string value)
        {
            return new XElement("add", new XAttribute("type", type), new XAttribute("rule", rule), new XAttribute("value", value));
        }

        /// <summary>
        /// Whether the engine lets a request with these headers (name, value ...) through; the
        /// client address is 127.0.0.1 unless X-Test-Remote-Address sets it.
        /// </summary>
        private static bool Valid(Site site, params string[] headers)
        {
            var collection = new NameValueCollection();
            // Arguments are read in pairs; setting through the indexer means a later pair with the
            // same name replaces the earlier one.
            for (var i = 0; i < headers.Length; i += 2)
                collection[headers[i]] = headers[i + 1];
            return site.Run(() => new RequestBlockingEngine().IsRequestValid(), headers: collection);
        }

        private static bool FromOutlook(string address)
        {
            return Valid(And.Value, "X-Test-Remote-Address", address, "X-MS-Client-Application", "Outlook");
        }

        [Fact]
        public void Requests_are_allowed_or_refused_by_the_configured_rules()
        {
            Assert.True(FromOutlook("10.1.2.3"));
            // Under AND an address outside every allowed pattern is refused even with an allowed
            // application.
            Assert.False(FromOutlook("10.9.9.9"));
        }

        [Fact]
        public void Address_rules_match_exact_addresses_wildcard_octets_and_the_forwarded_list_before_the_client_address_unless_it_is_empty()
        {
            // A single wildcard octet matches any value in that position, so the same first three
            // octets pass and a different third octet does not.
            Assert.True(FromOutlook("192.168.5.77"));
            Assert.False(FromOutlook("192.168.6.77"));
            Assert.True(FromOutlook("172.16.200.1"));
            Assert.False(FromOutlook("172.17.0.1"));
            // Forwarded addresses are checked before the client address, so one allowed entry in
            // the list is enough.
            Assert.True(Valid(And.Value, "X-Test-Remote-Address", "9.9.9.9", "X-MS-Forwarded-Client-IP", "8.8.8.8, 10.1.2.3", "X-MS-Client-Application", "Outlook"));
            // A non-empty forwarded list that matches nothing refuses the request even though the
            // client address itself is allowed.
            Assert.False(Valid(And.Value, "X-Test-Remote-Address", "10.1.2.3", "X-MS-Forwarded-Client-IP", "8.8.8.8", "X-MS-Client-Application", "Outlook"));
            // An IPv6 entry in the list matches no rule, but a later allowed IPv4 entry still lets
            // the request through.
            Assert.True(Valid(And.Value, "X-Test-Remote-Address", "9.9.9.9", "X-MS-Forwarded-Client-IP", "2001:db8::7, 10.1.2.3", "X-MS-Client-Application", "Outlook"));
            // An empty forwarded header falls back to the client address, which is not allowed
            // here.
            Assert.False(Valid(And.Value, "X-Test-Remote-Address", "9.9.9.9", "X-MS-Forwarded-Client-IP", "", "X-MS-Client-Application", "Outlook"));
        }

        [Fact]
        public void Application_and_user_agent_rules_match_part_of_the_header_in_any_case_and_a_missing_or_empty_header_counts_as_any()
        {
            // The allowed value only needs to appear somewhere in the header, in any case.
            Assert.True(Valid(And.Value, "X-Test-Remote-Address", "10.1.2.3", "X-MS-Client-Application", "Microsoft.Exchange.OUTLOOK"));
            Assert.False(Valid(And.Value, "X-Test-Remote-Address", "10.1.2.3", "X-MS-Client-Application", "Chrome"));
            // With an allow rule for applications in force, a missing or empty application header
            // is refused.
            Assert.False(Valid(And.Value, "X-Test-Remote-Address", "10.1.2.3"));
            Assert.False(Valid(And.Value, "X-Test-Remote-Address", "10.1.2.3", "X-MS-Client-Application", ""));
            // The deny rule also matches part of the user agent in any case, and under AND it
            // refuses despite an allowed application.
            Assert.False(Valid(And.Value, "X-Test-Remote-Address", "10.1.2.3", "X-MS-Client-Application", "Lync", "X-MS-Client-User-Agent", "Curl/8.5"));
            Assert.True(Valid(And.Value, "X-Test-Remote-Address", "10.1.2.3", "X-MS-Client-Application", "Lync", "X-MS-Client-User-Agent", "Mozilla/5.0"));
        }

        [Fact]
        public void OR_allows_when_one_rule_allows_and_blocking_off_or_an_unknown_condition_allows_all()
        {
            var or = Blocking("true", "OR");
            // Under OR a request is refused only when no rule allows it; in the next line the
            // allowed application outweighs the denied user agent.
            Assert.False(Valid(or, "X-Test-Remote-Address", "9.9.9.9", "X-MS-Client-Application", "Chrome", "X-MS-Client-User-Agent", "curl"));
            Assert.True(Valid(or, "X-Test-Remote-Address", "9.9.9.9", "X-MS-Client-Application", "Outlook", "X-MS-Client-User-Agent", "curl"));
            // Disabled blocking, or a condition other than AND and OR, lets even this otherwise
            // refused request through.
            Assert.True(Valid(Blocking("false", "AND"), "X-Test-Remote-Address", "9.9.9.9", "X-MS-Client-Application", "Chrome", "X-MS-Client-User-Agent", "curl"));
            Assert.True(Valid(Blocking("true", "XOR"), "X-Test-Remote-Address", "9.9.9.9", "X-MS-Client-Application", "Chrome", "X-MS-Client-User-Agent", "curl"));
        }

        [Fact]
        public void A_type_without_a_rule_has_no_say_and_a_deny_rule_also_checks_the_client_address()
        {
            // With no application rule, the application header plays no part; only the address
            // deny rule and the user-agent allow rule decide.
            var site = Blocking("true", "AND", Rule("IPAddress", "Deny", "10.9.*.*"), Rule("UserAgent", "Allow", "Mozilla"));
            Assert.True(Valid(site, "X-Test-Remote-Address", "10.1.1.1", "X-MS-Client-User-Agent", "Mozilla/5.0"));
            // An empty user agent does not meet the Mozilla allow rule.
            Assert.False(Valid(site, "X-Test-Remote-Address", "10.1.1.1", "X-MS-Client-User-Agent", ""));
            // The forwarded address misses the deny pattern, but the client address falls within
            // it, and that alone refuses the request.
            Assert.False(Valid(site, "X-Test-Remote-Address", "10.9.9.9", "X-MS-Forwarded-Client-IP", "8.8.8.8", "X-MS-Client-User-Agent", "Mozilla/5.0"));
        }
    }
}

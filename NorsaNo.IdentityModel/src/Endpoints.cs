/*
 * Builds, from one base address, the absolute URI of each WS-Trust endpoint variant and of the
 * WS-Federation issue page, and maps a mode name to one of them. The constructor derives three
 * bases from the given string: plain http, https, and https with an optional host-name rewrite. It
 * appends a relative path from the nested Path class to each; only the Windows transport endpoints
 * take the rewritten base. LookupEndpointPath picks a built URI by name, while Path.LookupAddress
 * picks the relative path by the same names. Unknown names fall through to the metadata exchange
 * endpoint.
 */
using MFA.Utilities;
using System;

namespace NorsaNo.IdentityModel
{
    /// <summary>
    /// Each property is set once in the constructor and has no public setter, so an instance fixes
    /// the settings read at construction.
    /// </summary>
    internal class Endpoints
    {
        public Uri WSFederation { get; private set; }

        public Uri WSTrustMex { get; private set; }

        public Uri WSTrust05Username { get; private set; }

        public Uri WSTrust05UsernameMixed { get; private set; }

        public Uri WSTrust05UsernameTransport { get; private set; }

        public Uri WSTrust05Certificate { get; private set; }

        public Uri WSTrust05CertificateMixed { get; private set; }

        public Uri WSTrust05CertificateTransport { get; private set; }

        public Uri WSTrust05Windows { get; private set; }

        public Uri WSTrust05WindowsMixed { get; private set; }

        public Uri WSTrust05WindowsTransport { get; private set; }

        public Uri WSTrust05KerberosMixed { get; private set; }

        public Uri WSTrust05IssuedTokenMixedAsymmetricBasic256 { get; private set; }

        public Uri WSTrust05IssuedTokenMixedSymmetricBasic256 { get; private set; }

        public Uri WSTrust13Username { get; private set; }

        public Uri WSTrust13UsernameMixed { get; private set; }

        public Uri WSTrust13WindowsTransport { get; private set; }

        public Uri WSTrust13Certificate { get; private set; }

        public Uri WSTrust13CertificateMixed { get; private set; }

        public Uri WSTrust13IssuedTokenAsymmetricBasic256 { get; private set; }

        public Uri WSTrust13IssuedTokenMixedAsymmetricBasic256 { get; private set; }

        public Uri WSTrust13IssuedTokenSymmetricBasic256 { get; private set; }

        public Uri WSTrust13IssuedTokenMixedSymmetricBasic256 { get; private set; }

        public Endpoints(string baseUriString)
        {
            // A null string throws ArgumentNullException and a relative or malformed one throws
            // UriFormatException, both before any setting is read.
            Uri uri = new Uri(baseUriString);

            // An empty or missing setting leaves the base unchanged.
            string newFqdn = Tools.ReadAppSettings("WSTrustRewriteEndpoint", "");
            // A negative realm number means no suffix, so the label is "NorsaNo" alone; realm 3
            // gives "NorsaNo3".
            int realmNumber = Tools.GetRealmNumber();
            string oldFqdn = "NorsaNo" + (realmNumber < 0 ? "" : realmNumber.ToString());
            // String.Replace is ordinal, case-sensitive and swaps every occurrence, path included.
            // With realm 3 and a setting of "sts", the label "NorsaNo3" becomes "sts". With a
            // negative realm the label "NorsaNo" also matches the start of "NorsaNo3", giving
            // "sts3".
            Uri baseUriFqdnRewrite = new Uri(newFqdn.IsNullOrEmpty() ? baseUriString : baseUriString.Replace(oldFqdn, newFqdn));

            // This endpoint ignores the base string and comes from the realm URL in
            // Path.WSFedIssuePage, forced to https. Port -1 makes UriBuilder drop any explicit
            // port, so the scheme's default port applies.
            this.WSFederation = new UriBuilder(new Uri(Path.WSFedIssuePage))
            {
                Scheme = Uri.UriSchemeHttps, Port = -1
            }.Uri;
            // Both bases append the service path to the full base URI text and then override only
            // scheme and port. Host and path survive, so an http base still yields the https
            // variant below.
            Uri httpBaseUri = new UriBuilder(new Uri(uri + Path.WSTrustBase))
            {
                Scheme = Uri.UriSchemeHttp, Port = -1
            }.Uri;
            Uri httpsBaseUri = new UriBuilder(new Uri(uri + Path.WSTrustBase))
            {
                Scheme = Uri.UriSchemeHttps, Port = -1
            }.Uri;
            // Same as the https base, but built from the possibly rewritten string; when the
            // setting is empty it equals httpsBaseUri.
            Uri httpsRewriteBaseUri = new UriBuilder(new Uri(baseUriFqdnRewrite + Path.WSTrustBase))
            {
                Scheme = Uri.UriSchemeHttps, Port = -1
            }.Uri;
            // Variants with neither Mixed nor Transport in their name use the plain http base;
            // Mixed and Transport variants use https.
            this.WSTrust05Username = new Uri(httpBaseUri + Path.WSTrust05Username);
            this.WSTrust05UsernameMixed = new Uri(httpsBaseUri + Path.WSTrust05UsernameMixed);
            this.WSTrust05UsernameTransport = new Uri(httpsBaseUri + Path.WSTrust05UsernameTransport);
            this.WSTrust05Certificate = new Uri(httpBaseUri + Path.WSTrust05Certificate);
            this.WSTrust05CertificateMixed = new Uri(httpsBaseUri + Path.WSTrust05CertificateMixed);
            this.WSTrust05CertificateTransport = new Uri(httpsBaseUri + Path.WSTrust05CertificateTransport);
            this.WSTrust05Windows = new Uri(httpBaseUri + Path.WSTrust05Windows);
            this.WSTrust05WindowsMixed = new Uri(httpsBaseUri + Path.WSTrust05WindowsMixed);
            // The two Windows transport endpoints, here and for version 13, are the only ones
            // built from the rewritten base. This matches the address rewrite
            // SACustomEndpointBehavior applies to their WSDL.
            this.WSTrust05WindowsTransport = new Uri(httpsRewriteBaseUri + Path.WSTrust05WindowsTransport);
            this.WSTrust05KerberosMixed = new Uri(httpsBaseUri + Path.WSTrust05KerberosMixed);
            this.WSTrust05IssuedTokenMixedAsymmetricBasic256 = new Uri(httpsBaseUri + Path.WSTrust05IssuedTokenMixedAsymmetricBasic256);
            this.WSTrust05IssuedTokenMixedSymmetricBasic256 = new Uri(httpsBaseUri + Path.WSTrust05IssuedTokenMixedSymmetricBasic256);
            this.WSTrust13Username = new Uri(httpBaseUri + Path.WSTrust13Username);
            this.WSTrust13UsernameMixed = new Uri(httpsBaseUri + Path.WSTrust13UsernameMixed);
            this.WSTrust13WindowsTransport = new Uri(httpsRewriteBaseUri + Path.WSTrust13WindowsTransport);
            this.WSTrust13Certificate = new Uri(httpBaseUri + Path.WSTrust13Certificate);
            this.WSTrust13CertificateMixed = new Uri(httpsBaseUri + Path.WSTrust13CertificateMixed);
            // Like the plain variants, the non-Mixed issued-token endpoints for version 13 sit on
            // the http base, while their Mixed counterparts use https.
            this.WSTrust13IssuedTokenAsymmetricBasic256 = new Uri(httpBaseUri + Path.WSTrust13IssuedTokenAsymmetricBasic256);
            this.WSTrust13IssuedTokenMixedAsymmetricBasic256 = new Uri(httpsBaseUri + Path.WSTrust13IssuedTokenMixedAsymmetricBasic256);
            this.WSTrust13IssuedTokenSymmetricBasic256 = new Uri(httpBaseUri + Path.WSTrust13IssuedTokenSymmetricBasic256);
            this.WSTrust13IssuedTokenMixedSymmetricBasic256 = new Uri(httpsBaseUri + Path.WSTrust13IssuedTokenMixedSymmetricBasic256);
            // The metadata exchange address doubles as the fallback of both lookup methods.
            this.WSTrustMex = new Uri(httpsBaseUri + Path.Mex);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and WSFederation has no name here. A null or
        /// unknown name matches no case and returns WSTrustMex without throwing, so a misspelt mode
        /// resolves to metadata exchange. "UsernameBasicTransport05" is the one name whose wording
        /// differs from its property's: it returns WSTrust05UsernameTransport.
        /// </summary>
        public Uri LookupEndpointPath(string epName)
        {
            switch (epName)
            {
                case ("Certificate05"):
                    return this.WSTrust05Certificate;
                case ("CertificateMixed05"):
                    return this.WSTrust05CertificateMixed;
                case ("CertificateTransport05"):
                    return this.WSTrust05CertificateTransport;
                case ("KerberosMixed05"):
                    return this.WSTrust05KerberosMixed;
                case ("Username05"):
                    return this.WSTrust05Username;
                case ("UsernameMixed05"):
                    return this.WSTrust05UsernameMixed;
                case ("UsernameBasicTransport05"):
                    return this.WSTrust05UsernameTransport;
                case ("Windows05"):
                    return this.WSTrust05Windows;
                case ("WindowsMixed05"):
                    return this.WSTrust05WindowsMixed;
                case ("WindowsTransport05"):
                    return this.WSTrust05WindowsTransport;
                case ("IssuedTokenMixedSymmetricBasic25605"):
                    return this.WSTrust05IssuedTokenMixedSymmetricBasic256;
                case ("IssuedTokenMixedAsymmetricBasic25605"):
                    return this.WSTrust05IssuedTokenMixedAsymmetricBasic256;
                case ("Username13"):
                    return this.WSTrust13Username;
                case ("UsernameMixed13"):
                    return this.WSTrust13UsernameMixed;
                case ("Certificate13"):
                    return this.WSTrust13Certificate;
                case ("CertificateMixed13"):
                    return this.WSTrust13CertificateMixed;
                case ("WindowsTransport13"):
                    return this.WSTrust13WindowsTransport;
                case ("IssuedTokenAsymmetricBasic25613"):
                    return this.WSTrust13IssuedTokenAsymmetricBasic256;
                case ("IssuedTokenMixedAsymmetricBasic25613"):
                    return this.WSTrust13IssuedTokenMixedAsymmetricBasic256;
                case ("IssuedTokenSymmetricBasic25613"):
                    return this.WSTrust13IssuedTokenSymmetricBasic256;
                case ("IssuedTokenMixedSymmetricBasic25613"):
                    return this.WSTrust13IssuedTokenMixedSymmetricBasic256;
            }
            return this.WSTrustMex;
        }

        /// <summary>
        /// Holds the relative paths the constructor appends to the bases; each WS-Trust path starts
        /// with a slash and is placed after WSTrustBase.
        /// </summary>
        public static class Path
        {
            /// <summary>
            /// Evaluated once, when the Path type is first initialized. A later change to the realm
            /// URL does not reach this field, and the trailing slash is added here.
            /// </summary>
            public static string WSFedIssuePage = SASetting.GetUrl_ThisRealm() + "/";

            public static string WSTrustBase = "/webservice/wstrust.svc";

            public static string WSFedMetaData = "/FederationMetadata/2007-06/FederationMetadata.xml";

            public static string Mex = "/mex";

            public static string WSTrust05Username = "/2005/username";

            public static string WSTrust05UsernameMixed = "/2005/usernamemixed";

            public static string WSTrust05UsernameTransport = "/2005/usernametransport";

            public static string WSTrust05Certificate = "/2005/certificate";

            public static string WSTrust05CertificateMixed = "/2005/certificatemixed";

            public static string WSTrust05CertificateTransport = "/2005/certificatetransport";

            public static string WSTrust05Windows = "/2005/windows";

            public static string WSTrust05WindowsMixed = "/2005/windowsmixed";

            public static string WSTrust05WindowsTransport = "/2005/windowstransport";

            public static string WSTrust05KerberosMixed = "/2005/kerberosmixed";

            public static string WSTrust05IssuedTokenMixedAsymmetricBasic256 = "/2005/issuedtokenmixedasymmetricbasic256";

            public static string WSTrust05IssuedTokenMixedSymmetricBasic256 = "/2005/issuedtokenmixedsymmetricbasic256";

            public static string WSTrust13Username = "/13/username";

            public static string WSTrust13UsernameMixed = "/13/usernamemixed";

            public static string WSTrust13Certificate = "/13/certificate";

            public static string WSTrust13CertificateMixed = "/13/certificatemixed";

            public static string WSTrust13WindowsTransport = "/13/windowstransport";

            public static string WSTrust13IssuedTokenAsymmetricBasic256 = "/13/issuedtokenasymmetricbasic256";

            public static string WSTrust13IssuedTokenMixedAsymmetricBasic256 = "/13/issuedtokenmixedasymmetricbasic256";

            public static string WSTrust13IssuedTokenSymmetricBasic256 = "/13/issuedtokensymmetricbasic256";

            public static string WSTrust13IssuedTokenMixedSymmetricBasic256 = "/13/issuedtokenmixedsymmetricbasic256";

            /// <summary>
            /// Returns the relative path, not a built URI. It mirrors LookupEndpointPath name for
            /// name, including the Mex fallback for null or unknown names, so a new endpoint needs
            /// a case in both switches.
            /// </summary>
            public static string LookupAddress(string endpoint)
            {
                switch (endpoint)
                {
                    case ("Certificate05"):
                        return WSTrust05Certificate;
                    case ("CertificateMixed05"):
                        return WSTrust05CertificateMixed;
                    case ("CertificateTransport05"):
                        return WSTrust05CertificateTransport;
                    case ("KerberosMixed05"):
                        return WSTrust05KerberosMixed;
                    case ("Username05"):
                        return WSTrust05Username;
                    case ("UsernameMixed05"):
                        return WSTrust05UsernameMixed;
                    case ("UsernameBasicTransport05"):
                        return WSTrust05UsernameTransport;
                    case ("Windows05"):
                        return WSTrust05Windows;
                    case ("WindowsMixed05"):
                        return WSTrust05WindowsMixed;
                    case ("WindowsTransport05"):
                        return WSTrust05WindowsTransport;
                    case ("IssuedTokenMixedSymmetricBasic25605"):
                        return WSTrust05IssuedTokenMixedSymmetricBasic256;
                    case ("IssuedTokenMixedAsymmetricBasic25605"):
                        return WSTrust05IssuedTokenMixedAsymmetricBasic256;
                    case ("Username13"):
                        return WSTrust13Username;
                    case ("UsernameMixed13"):
                        return WSTrust13UsernameMixed;
                    case ("Certificate13"):
                        return WSTrust13Certificate;
                    case ("CertificateMixed13"):
                        return WSTrust13CertificateMixed;
                    case ("WindowsTransport13"):
                        return WSTrust13WindowsTransport;
                    case ("IssuedTokenAsymmetricBasic25613"):
                        return WSTrust13IssuedTokenAsymmetricBasic256;
                    case ("IssuedTokenMixedAsymmetricBasic25613"):
                        return WSTrust13IssuedTokenMixedAsymmetricBasic256;
                    case ("IssuedTokenSymmetricBasic25613"):
                        return WSTrust13IssuedTokenSymmetricBasic256;
                    case ("IssuedTokenMixedSymmetricBasic25613"):
                        return WSTrust13IssuedTokenMixedSymmetricBasic256;
                }
                return Mex;
            }
        }
    }
}

/*
 * Property bag for OpenID Connect discovery metadata. Each property name is spelled exactly like
 * its key in the discovery document, so Json.NET can read or write that document by property name
 * without attributes. The list properties stay null until they are set.
 */
using System.Collections.Generic;

namespace NorsaNo.IdentityModel.OpenIDConnect.Models
{
    public class DiscoveryInfo
    {
        public string issuer { get; set; }
        public string authorization_endpoint { get; set; }
        public string token_endpoint { get; set; }
        public string userinfo_endpoint { get; set; }
        public string end_session_endpoint { get; set; }
        public string jwks_uri { get; set; }
        public string check_session_iframe { get; set; }
        public List<string> scopes_supported { get; set; }
        public List<string> response_types_supported { get; set; }
        public List<string> response_modes_supported { get; set; }
        public List<string> grant_types_supported { get; set; }
        public List<string> subject_types_supported { get; set; }
        public List<string> id_token_signing_alg_values_supported { get; set; }
        public List<string> claim_types_supported { get; set; }
        public List<string> claims_supported { get; set; }
        public List<string> token_endpoint_auth_methods_supported { get; set; }
    }
}

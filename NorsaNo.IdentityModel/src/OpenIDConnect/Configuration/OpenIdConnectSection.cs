/*
 * Configuration section holding the realm settings and the lists of scopes, clients and claims;
 * the endpoints read it under the name "openIDConnect". When configuration leaves the claims or
 * scopes list empty, PostDeserialize fills that list with the standard OpenID Connect entries.
 * Because this runs only after the XML has been read and only when a list is empty, defaults never
 * mix with configured entries. A single configured claim or scope therefore replaces that whole
 * default list.
 */
using System.Configuration;

namespace NorsaNo.IdentityModel.OpenIDConnect.Configuration
{
    public class OpenIdConnectSection : ConfigurationSection
    {
        public OpenIdConnectSection() : base() { }

        /// <summary>
        /// The base call must come first so the collections hold what was read from configuration
        /// before their counts are tested.
        /// </summary>
        protected override void PostDeserialize()
        {
            base.PostDeserialize();

            //  populate the claims collection with the supported claims as defined in the spec.
            if (Claims.Count == 0)
            {
                // Every default claim gets an empty second argument.
                Claims.Add(new ClaimElement("sub", string.Empty));
                Claims.Add(new ClaimElement("name", string.Empty));
                Claims.Add(new ClaimElement("given_name", string.Empty));
                Claims.Add(new ClaimElement("family_name", string.Empty));
                Claims.Add(new ClaimElement("middle_name", string.Empty));
                Claims.Add(new ClaimElement("nickname", string.Empty));
                Claims.Add(new ClaimElement("preferred_username", string.Empty));
                Claims.Add(new ClaimElement("profile", string.Empty));
                Claims.Add(new ClaimElement("picture", string.Empty));
                Claims.Add(new ClaimElement("website", string.Empty));
                Claims.Add(new ClaimElement("email", string.Empty));
                Claims.Add(new ClaimElement("email_verified", string.Empty));
                Claims.Add(new ClaimElement("gender", string.Empty));
                Claims.Add(new ClaimElement("birthdate", string.Empty));
                Claims.Add(new ClaimElement("zoneinfo", string.Empty));
                Claims.Add(new ClaimElement("locale", string.Empty));
                Claims.Add(new ClaimElement("phone_number", string.Empty));
                Claims.Add(new ClaimElement("phone_number_verified", string.Empty));
                Claims.Add(new ClaimElement("updated_at", string.Empty));
                Claims.Add(new ClaimElement("formatted", string.Empty));
                Claims.Add(new ClaimElement("street_address", string.Empty));
                Claims.Add(new ClaimElement("locality", string.Empty));
                Claims.Add(new ClaimElement("region", string.Empty));
                Claims.Add(new ClaimElement("postal_code", string.Empty));
                Claims.Add(new ClaimElement("country", string.Empty));
            }

            //  populate the scopes collection with the supported scopes as defined in the spec.
            if (Scopes.Count == 0)
            {
                // Scopes built with this constructor have Discoverable set to false, so none of
                // these defaults appears in the discovery document's scopes_supported.
                Scopes.Add(new ScopeElement("openid", "OpenID Connect", "OpenID Connect scope."));
                Scopes.Add(new ScopeElement("profile", "OpenID Connect Profile", "OpenID Connect profile scope."));
                Scopes.Add(new ScopeElement("email", "OpenID Connect Email", "OpenID Connect email scope."));
                Scopes.Add(new ScopeElement("phone", "OpenID Connect Phone", "OpenID Connect phone scope."));
                Scopes.Add(new ScopeElement("address", "OpenID Connect Address", "OpenID Connect address scope."));
                Scopes.Add(new ScopeElement("offline_access", "OpenID Connect Offline Access", "OpenID Connect offline access scope."));
            }
        }

        /// <summary>
        /// The endpoints gate every request on this element's Enabled flag.
        /// </summary>
        [ConfigurationProperty("realm")]
        public RealmElement Realm
        {
            get { return (RealmElement)this["realm"]; }
            set { this["realm"] = value; }
        }

        /// <summary>
        /// Child items use the tag &lt;scope&gt;; the getter is read-only, so the list is changed
        /// through the collection itself.
        /// </summary>
        [ConfigurationProperty("scopes")]
        [ConfigurationCollection(typeof(ScopeElement), AddItemName = "scope")]
        public ScopeElementCollection Scopes
        {
            get { return this["scopes"] as ScopeElementCollection; }
        }

        /// <summary>
        /// Clients are written as &lt;client&gt; items whose id attribute is marked as key.
        /// </summary>
        [ConfigurationProperty("clients")]
        [ConfigurationCollection(typeof(ClientElement), AddItemName = "client")]
        public ClientElementCollection Clients
        {
            get { return this["clients"] as ClientElementCollection; }
        }

        /// <summary>
        /// Claims use &lt;claim&gt; items; PostDeserialize fills this list when none are
        /// configured.
        /// </summary>
        [ConfigurationProperty("claims")]
        [ConfigurationCollection(typeof(ClaimElement), AddItemName = "claim")]
        public ClaimElementCollection Claims
        {
            get { return this["claims"] as ClaimElementCollection; }
        }
    }
}

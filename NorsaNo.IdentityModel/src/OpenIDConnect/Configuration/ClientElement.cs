/*
 * Describes one registered OpenID Connect client as a configuration element, storing every value
 * in the base ConfigurationElement property bag under its attribute name. A client is identified
 * by its id and authenticates with its secret. Boolean switches turn on each grant flow,
 * introspection, revocation and JWT encryption, and all of them default to false. Redirect URIs
 * and scope restrictions are kept as name/value lists read from <add> child items.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Configuration
{
    public class ClientElement : ConfigurationElement
    {
        /// <summary>
        /// Builds a client with a generated identity: the id is a new GUID in "N" format (32 hex
        /// digits, no hyphens), and the secret comes from Encryption.GenerateSHA256Key.
        /// </summary>
        public ClientElement()
        {
            Id = Guid.NewGuid().ToString("N");
            Secret = Encryption.GenerateSHA256Key();
        }

        /// <summary>
        /// Takes id and secret exactly as given, with no check for null or empty; every other
        /// property keeps its attribute default.
        /// </summary>
        public ClientElement(string id, string secret)
        {
            Id = id;
            Secret = secret;
        }

        /// <summary>
        /// Marked as the element key, so clients in one collection are told apart by id; an element
        /// read from configuration must carry this attribute because it is required.
        /// </summary>
        [ConfigurationProperty("id", IsKey = true, IsRequired = true, DefaultValue = "")]
        public string Id
        {
            get { return (string)base["id"]; }
            set { base["id"] = value; }
        }

        /// <summary>
        /// Required like id; the setter stores the value unchanged, whether it was configured or
        /// generated.
        /// </summary>
        [ConfigurationProperty("secret", IsKey = false, IsRequired = true, DefaultValue = "")]
        public string Secret
        {
            get { return (string)base["secret"]; }
            set { base["secret"] = value; }
        }

        [ConfigurationProperty("name", IsKey = false, IsRequired = true, DefaultValue = "")]
        public string Name
        {
            get { return (string)base["name"]; }
            set { base["name"] = value; }
        }

        /// <summary>
        /// Reads false until set, as do all the boolean switches below, so each flow and feature
        /// must be switched on explicitly.
        /// </summary>
        [ConfigurationProperty("enabled", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool Enabled
        {
            get { return (bool)base["enabled"]; }
            set { base["enabled"] = value; }
        }

        [ConfigurationProperty("codeFlow", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool CodeFlow
        {
            get { return (bool)base["codeFlow"]; }
            set { base["codeFlow"] = value; }
        }

        [ConfigurationProperty("implicitFlow", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool ImplicitFlow
        {
            get { return (bool)base["implicitFlow"]; }
            set { base["implicitFlow"] = value; }
        }

        [ConfigurationProperty("hybridFlow", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool HybridFlow
        {
            get { return (bool)base["hybridFlow"]; }
            set { base["hybridFlow"] = value; }
        }

        [ConfigurationProperty("clientCredentialsFlow", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool ClientCredentialsFlow
        {
            get { return (bool)base["clientCredentialsFlow"]; }
            set { base["clientCredentialsFlow"] = value; }
        }

        [ConfigurationProperty("resourceOwnerFlow", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool ResourceOwnerFlow
        {
            get { return (bool)base["resourceOwnerFlow"]; }
            set { base["resourceOwnerFlow"] = value; }
        }

        [ConfigurationProperty("refreshTokenFlow", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool RefreshTokenFlow
        {
            get { return (bool)base["refreshTokenFlow"]; }
            set { base["refreshTokenFlow"] = value; }
        }

        [ConfigurationProperty("enableIntrospection", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool Introspection
        {
            get { return (bool)base["enableIntrospection"]; }
            set { base["enableIntrospection"] = value; }
        }

        [ConfigurationProperty("enableRevocation", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool Revocation
        {
            get { return (bool)base["enableRevocation"]; }
            set { base["enableRevocation"] = value; }
        }

        [ConfigurationProperty("encryptJwts", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool EncryptJwts
        {
            get { return (bool)base["encryptJwts"]; }
            set { base["encryptJwts"] = value; }
        }

        /// <summary>
        /// Empty by default; this class does not check that the value is a URI.
        /// </summary>
        [ConfigurationProperty("jwksUri", IsKey = false, IsRequired = false, DefaultValue = "")]
        public string JwksUri
        {
            get { return (string)base["jwksUri"]; }
            set { base["jwksUri"] = value; }
        }

        /// <summary>
        /// Read-only here: items are changed through the collection, and the as-cast yields null
        /// instead of throwing if the stored value were of another type.
        /// </summary>
        [ConfigurationProperty("scopeRestrictions")]
        [ConfigurationCollection(typeof(NameValueConfigurationElement), AddItemName = "add")]
        public NameValueElementCollection ScopeRestrictions
        {
            get { return base["scopeRestrictions"] as NameValueElementCollection; }
        }

        /// <summary>
        /// Same name/value shape as ScopeRestrictions, filled from &lt;add&gt; items under
        /// redirectUris.
        /// </summary>
        [ConfigurationProperty("redirectUris")]
        [ConfigurationCollection(typeof(NameValueConfigurationElement), AddItemName = "add")]
        public NameValueElementCollection RedirectUris
        {
            get { return base["redirectUris"] as NameValueElementCollection; }
        }
    }
}

/*
 * Realm-wide settings for the OpenID Connect provider: whether it is enabled, the issuer, the
 * signing certificate, token lifetimes, consent handling and the signing algorithm. Every
 * attribute is optional and falls back to the default declared on its property.
 */
using System.Configuration;

namespace NorsaNo.IdentityModel.OpenIDConnect.Configuration
{
    public class RealmElement: ConfigurationElement
    {
        /// <summary>
        /// False by default; while it is false, the endpoints answer with an error or a disabled
        /// message instead of serving requests.
        /// </summary>
        [ConfigurationProperty("enabled", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool Enabled
        {
            get { return (bool)base["enabled"]; }
            set { base["enabled"] = value; }
        }

        /// <summary>
        /// DiscoveryEndpoint publishes this as the issuer and, after trimming a trailing slash,
        /// uses it as the base of every endpoint URL; when it is empty, the request URL is used
        /// instead.
        /// </summary>
        [ConfigurationProperty("issuer", IsKey = false, IsRequired = false, DefaultValue = "")]
        public string Issuer
        {
            get { return (string)base["issuer"]; }
            set { base["issuer"] = value; }
        }

        /// <summary>
        /// DiscoveryEndpoint looks this value up as a certificate serial number in the local
        /// machine's personal store.
        /// </summary>
        [ConfigurationProperty("signingCert", IsKey = false, IsRequired = false, DefaultValue = "")]
        public string SigningCert
        {
            get { return (string)base["signingCert"]; }
            set { base["signingCert"] = value; }
        }

        /// <summary>
        /// Defaults to 2; no unit or range is enforced here.
        /// </summary>
        [ConfigurationProperty("authorizationCodeLifetime", IsKey = false, IsRequired = false, DefaultValue = 2D)]
        public double AuthorizationCodeLifetime
        {
            get { return (double)base["authorizationCodeLifetime"]; }
            set { base["authorizationCodeLifetime"] = value; }
        }

        /// <summary>
        /// Defaults to 1, as does refreshTokenLifetime; the type is double, so fractional values
        /// are accepted.
        /// </summary>
        [ConfigurationProperty("accessTokenLifetime", IsKey = false, IsRequired = false, DefaultValue = 1D)]
        public double AccessTokenLifetime
        {
            get { return (double)base["accessTokenLifetime"]; }
            set { base["accessTokenLifetime"] = value; }
        }

        [ConfigurationProperty("refreshTokenLifetime", IsKey = false, IsRequired = false, DefaultValue = 1D)]
        public double RefreshTokenLifetime
        {
            get { return (double)base["refreshTokenLifetime"]; }
            set { base["refreshTokenLifetime"] = value; }
        }

        /// <summary>
        /// Both consent switches default to false.
        /// </summary>
        [ConfigurationProperty("autoAcceptConsent", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool AutoAcceptConsent
        {
            get { return (bool)base["autoAcceptConsent"]; }
            set { base["autoAcceptConsent"] = value; }
        }

        [ConfigurationProperty("storeConsent", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool StoreConsent
        {
            get { return (bool)base["storeConsent"]; }
            set { base["storeConsent"] = value; }
        }

        //  this is the property in local repository in which consent should be stored.
        [ConfigurationProperty("consentProperty", IsKey = false, IsRequired = false, DefaultValue = "")]
        public string ConsentProperty
        {
            get { return (string)base["consentProperty"]; }
            set { base["consentProperty"] = value; }
        }

        //  this is the signing algorithm
        [ConfigurationProperty("signingAlgorithm", IsKey = false, IsRequired = false, DefaultValue = "RS256")]
        public string SigningAlgorithm
        {
            // Falls back to RS256 when the attribute is absent.
            get { return (string)base["signingAlgorithm"]; }
            set { base["signingAlgorithm"] = value; }
        }
    }
}

using System.Configuration;

namespace MFA.Utilities
{
    /// <summary>
    /// The "wsTrustEndpointsSection" web.config section: the host name the WS-Trust addresses are
    /// published under (empty: the request's host) and the enabled WS-Trust endpoints.
    /// </summary>
    public class WsTrustEndpointsSection : ConfigurationSection
    {
        [ConfigurationProperty("hostName", IsRequired = false, DefaultValue = "")]
        public string HostName
        {
            get { return (string)base["hostName"]; }
        }

        [ConfigurationProperty("endpoints", IsRequired = false)]
        public EndpointElementCollection Endpoints
        {
            get { return (EndpointElementCollection)base["endpoints"]; }
        }
    }

    /// <summary>
    /// The enabled endpoints, keyed by name.
    /// </summary>
    [ConfigurationCollection(typeof(EndpointElement))]
    public class EndpointElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement() { return new EndpointElement(); }

        protected override object GetElementKey(ConfigurationElement element) { return ((EndpointElement)element).Name; }
    }

    /// <summary>
    /// An endpoint: its name with the two-character version suffix ("Username13",
    /// "CertificateMixed05") and its WS-Trust version ("wstrust13" or "wstrust2005").
    /// </summary>
    public class EndpointElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string)base["name"]; }
        }

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return (string)base["type"]; }
        }
    }
}

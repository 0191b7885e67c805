using System.Configuration;

namespace NorsaNo.IdentityModel.OpenIDConnect.Configuration
{
    /// <summary>
    /// The scopes of the realm, keyed by scope id.
    /// </summary>
    public class ScopeElementCollection : ConfigurationElementCollection
    {
        public ScopeElement this[int index] { get { return (ScopeElement)BaseGet(index); } }

        public new ScopeElement this[string id] { get { return (ScopeElement)BaseGet(id); } }

        public void Add(ScopeElement element) { BaseAdd(element); }

        protected override ConfigurationElement CreateNewElement() { return new ScopeElement(); }

        protected override object GetElementKey(ConfigurationElement element) { return ((ScopeElement)element).Id; }
    }

    /// <summary>
    /// The registered clients, keyed by client id.
    /// </summary>
    public class ClientElementCollection : ConfigurationElementCollection
    {
        public ClientElement this[int index] { get { return (ClientElement)BaseGet(index); } }

        public new ClientElement this[string id] { get { return (ClientElement)BaseGet(id); } }

        protected override ConfigurationElement CreateNewElement() { return new ClientElement(); }

        protected override object GetElementKey(ConfigurationElement element) { return ((ClientElement)element).Id; }
    }

    /// <summary>
    /// The supported claims, keyed by claim name. includeAuthenticationMethod adds the "amr" claim
    /// to the tokens.
    /// </summary>
    public class ClaimElementCollection : ConfigurationElementCollection
    {
        [ConfigurationProperty("includeAuthenticationMethod", IsRequired = false, DefaultValue = false)]
        public bool IncludeAuthenticationMethod
        {
            get { return (bool)base["includeAuthenticationMethod"]; }
            set { base["includeAuthenticationMethod"] = value; }
        }

        public void Add(ClaimElement element) { BaseAdd(element); }

        protected override ConfigurationElement CreateNewElement() { return new ClaimElement(); }

        protected override object GetElementKey(ConfigurationElement element) { return ((ClaimElement)element).Name; }
    }
}

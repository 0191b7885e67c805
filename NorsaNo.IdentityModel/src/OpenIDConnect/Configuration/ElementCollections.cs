using System.Configuration;
using System.Linq;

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

    /// <summary>
    /// The &lt;add name=... value=...&gt; pairs of a client, keyed by name; AllKeys gives the
    /// names. It does what NameValueConfigurationCollection does, whose AllKeys throws under Mono
    /// (it casts the keys' object[] to string[]).
    /// </summary>
    public class NameValueElementCollection : ConfigurationElementCollection
    {
        public string[] AllKeys { get { return BaseGetAllKeys().Cast<string>().ToArray(); } }

        protected override ConfigurationElement CreateNewElement() { return new NameValueConfigurationElement(string.Empty, string.Empty); }

        protected override object GetElementKey(ConfigurationElement element) { return ((NameValueConfigurationElement)element).Name; }
    }
}

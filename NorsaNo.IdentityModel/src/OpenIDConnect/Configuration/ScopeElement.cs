/*
 * One entry in the scopes list: a key id, a display name, a description and a flag that controls
 * listing in discovery.
 */
using System.Configuration;

namespace NorsaNo.IdentityModel.OpenIDConnect.Configuration
{
    public class ScopeElement : ConfigurationElement
    {
        /// <summary>
        /// The configuration system uses this parameterless constructor when it reads &lt;scope&gt;
        /// items.
        /// </summary>
        public ScopeElement() { }

        /// <summary>
        /// Used for the built-in defaults; it sets Discoverable to false, so scopes made this way
        /// stay out of scopes_supported.
        /// </summary>
        public ScopeElement(string id, string name, string desc)
        {
            Id = id;
            Name = name;
            Description = desc;
            Discoverable = false;
        }

        [ConfigurationProperty("id", IsKey = true, IsRequired = true, DefaultValue = "")]
        public string Id
        {
            get { return (string)base["id"]; }
            set { base["id"] = value; }
        }

        [ConfigurationProperty("name", IsKey = false, IsRequired = true, DefaultValue = "")]
        public string Name
        {
            get { return (string)base["name"]; }
            set { base["name"] = value; }
        }

        [ConfigurationProperty("description", IsKey = false, IsRequired = false, DefaultValue = "")]
        public string Description
        {
            get { return (string)base["description"]; }
            set { base["description"] = value; }
        }

        /// <summary>
        /// The attribute is isDiscoverable while the property is Discoverable; DiscoveryEndpoint
        /// lists only scopes where it is true.
        /// </summary>
        [ConfigurationProperty("isDiscoverable", IsKey = false, IsRequired = false, DefaultValue = false)]
        public bool Discoverable
        {
            get { return (bool)base["isDiscoverable"]; }
            set { base["isDiscoverable"] = value; }
        }
    }
}

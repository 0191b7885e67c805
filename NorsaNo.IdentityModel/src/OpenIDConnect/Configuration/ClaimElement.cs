using System.Configuration;

namespace NorsaNo.IdentityModel.OpenIDConnect.Configuration
{
    /// <summary>
    /// A claim the realm supports. ProfileProperty is the field index of the user attribute that
    /// fills the claim (see Tools.GetCaseData); an empty one leaves the claim unpopulated.
    /// </summary>
    public class ClaimElement : ConfigurationElement
    {
        public ClaimElement() { }

        public ClaimElement(string name, string profileProperty)
        {
            Name = name;
            ProfileProperty = profileProperty;
        }

        [ConfigurationProperty("name", IsKey = true, IsRequired = true, DefaultValue = "")]
        public string Name
        {
            get { return (string)base["name"]; }
            set { base["name"] = value; }
        }

        [ConfigurationProperty("profileProperty", IsKey = false, IsRequired = false, DefaultValue = "")]
        public string ProfileProperty
        {
            get { return (string)base["profileProperty"]; }
            set { base["profileProperty"] = value; }
        }

        /// <summary>
        /// Supported claims are listed by discovery unless the config sets isDiscoverable="false".
        /// </summary>
        [ConfigurationProperty("isDiscoverable", IsKey = false, IsRequired = false, DefaultValue = true)]
        public bool Discoverable
        {
            get { return (bool)base["isDiscoverable"]; }
            set { base["isDiscoverable"] = value; }
        }
    }
}

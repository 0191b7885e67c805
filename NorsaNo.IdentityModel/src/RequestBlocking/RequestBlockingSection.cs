using System.Configuration;

namespace NorsaNo.IdentityModel.RequestBlocking
{
    /// <summary>
    /// The "requestBlockingSection" web.config section: whether blocking is on, how the rules'
    /// results combine ("AND" or "OR"), whether WS-Trust also asks the analyze engine, and the rules.
    /// </summary>
    public class RequestBlockingSection : ConfigurationSection
    {
        [ConfigurationProperty("enabled", IsRequired = false, DefaultValue = false)]
        public bool Enabled
        {
            get { return (bool)base["enabled"]; }
        }

        [ConfigurationProperty("condition", IsRequired = false, DefaultValue = "AND")]
        public string Condition
        {
            get { return (string)base["condition"]; }
        }

        [ConfigurationProperty("useAnalyzeEngine", IsRequired = false, DefaultValue = false)]
        public bool UseAnalyzeEngine
        {
            get { return (bool)base["useAnalyzeEngine"]; }
        }

        [ConfigurationProperty("rules", IsRequired = false)]
        public AccessRuleElementCollection Rules
        {
            get { return (AccessRuleElementCollection)base["rules"]; }
        }
    }

    /// <summary>
    /// The access rules, keyed by type: one rule per type.
    /// </summary>
    [ConfigurationCollection(typeof(AccessRuleElement))]
    public class AccessRuleElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement() { return new AccessRuleElement(); }

        protected override object GetElementKey(ConfigurationElement element) { return ((AccessRuleElement)element).Type; }
    }

    /// <summary>
    /// A rule: its type ("IPAddress", "Application" or "UserAgent"), "Allow" or "Deny", and the
    /// ";"-separated values it matches ("*" matches any).
    /// </summary>
    public class AccessRuleElement : ConfigurationElement
    {
        [ConfigurationProperty("type", IsKey = true, IsRequired = true)]
        public string Type
        {
            get { return (string)base["type"]; }
        }

        [ConfigurationProperty("rule", IsRequired = true)]
        public string Rule
        {
            get { return (string)base["rule"]; }
        }

        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
        public string Value
        {
            get { return (string)base["value"]; }
        }
    }
}

namespace NorsaNo.IdentityModel
{
    /// <summary>
    /// The ten SAML attribute slots of the settings (SAMLAttr1 ... SAMLAttr10).
    /// </summary>
    internal enum eSAMLAttributeSetting
    {
        _1 = 1,
        _2,
        _3,
        _4,
        _5,
        _6,
        _7,
        _8,
        _9,
        _10
    }
}

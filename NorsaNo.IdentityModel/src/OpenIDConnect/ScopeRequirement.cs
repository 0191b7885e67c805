namespace NorsaNo.IdentityModel.OpenIDConnect
{
    /// <summary>
    /// Which kinds of scope a response type requires: none, resource scopes only, identity scopes
    /// only, or at least the identity scope openid.
    /// </summary>
    internal enum ScopeRequirement
    {
        None,
        ResourceOnly,
        IdentityOnly,
        Identity
    }
}

namespace NorsaNo.IdentityModel.OpenIDConnect
{
    /// <summary>
    /// The OpenID Connect authorization flows a response type belongs to.
    /// </summary>
    internal enum Flows
    {
        AuthorizationCode,
        Implicit,
        Hybrid
    }
}

namespace NorsaNo.IdentityModel.OpenIDConnect.Models
{
    /// <summary>
    /// Whether an authorization error may go back to the client's redirect address (Safe) or must be
    /// shown instead, because the client or its address is not trusted (Unsafe).
    /// </summary>
    public enum AuthErrorType
    {
        Safe,
        Unsafe
    }
}

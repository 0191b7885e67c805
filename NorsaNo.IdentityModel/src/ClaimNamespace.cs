/*
 * Gathers, as static readonly strings, the claim-type URIs, the claim-property URIs and a few bare
 * names the identity code refers to. Because the members are readonly fields and not const, they
 * are read at run time. They cannot serve as switch case labels or attribute arguments, so
 * comparing a claim type against one needs an ordinary string comparison.
 */
namespace NorsaNo.IdentityModel
{
    internal static class ClaimNamespace
    {
        public static readonly string ImmutableID = "http://schemas.microsoft.com/LiveID/Federation/2008/05/ImmutableID";

        public static readonly string NameIdentifier = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";

        public static readonly string Name = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";

        public static readonly string Email = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";

        public static readonly string GivenName = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname";

        /// <summary>
        /// Unlike its neighbours, this URI has no ws/2005/05/identity segment, so a prefix test
        /// against that base would not match it.
        /// </summary>
        public static readonly string UPN = "http://schemas.xmlsoap.org/claims/UPN";

        public static readonly string SurName = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname";

        public static readonly string HomePhone = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/homephone";

        public static readonly string MobilePhone = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobilephone";

        public static readonly string OtherPhone = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/otherphone";

        public static readonly string StreetAddress = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/streetaddress";

        public static readonly string PPID = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/PPID";

        /// <summary>
        /// The URI value is the standard one.
        /// </summary>
        public static readonly string Authenticationmethod = "http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod";

        public static readonly string Authenticationinstant = "http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationinstant";

        /// <summary>
        /// These three share the claimproperties path rather than a claims path, so they are not
        /// claim-type URIs.
        /// </summary>
        public static readonly string ClaimFormat = "http://schemas.xmlsoap.org/ws/2005/05/identity/claimproperties/format";

        public static readonly string ClaimAttribute = "http://schemas.xmlsoap.org/ws/2005/05/identity/claimproperties/attributename";

        public static readonly string ClaimDisplayName = "http://schemas.xmlsoap.org/ws/2005/05/identity/claimproperties/displayname";

        /// <summary>
        /// From here on the values are bare names with no URI scheme. Each equals its field name
        /// except this one, whose value drops the ClaimName suffix.
        /// </summary>
        public static readonly string IssuerUPNClaimName = "IssuerUPN";

        public static readonly string DynamicIssuerUpnAttr = "DynamicIssuerUpnAttr";

        public static readonly string DynamicIssuerUPNList = "DynamicIssuerUPNList";

        public static readonly string DynamicIssuerEnabled = "DynamicIssuerEnabled";
    }
}

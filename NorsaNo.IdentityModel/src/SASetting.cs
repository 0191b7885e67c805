/*
 * Reads SAML and WS-Federation settings from app settings and turns a user into claims for a
 * token. GetClaimsIdentity resolves values through GetCaseData against the context user, while
 * PopulateClaimsIdentity fills an existing identity from the ASP.NET profile through
 * GetProfilePropertyValue. Both add a NameIdentifier claim first, then one claim per attribute
 * whose name setting is non-empty. The string overload of GetIssuerFromUpnSuffix sets
 * HttpContext.User and the profile for the user as it runs. The ClaimsPrincipal overload reads the
 * UPN claim that PopulateClaimsIdentity adds. Several members need HttpContext.Current and its
 * Session.
 */
using System;
using System.Linq;
using MFA.Utilities;

namespace NorsaNo.IdentityModel
{
    internal static class SASetting
    {
        public static string GetUrl_ThisRealm()
        {
            if (System.Web.HttpContext.Current == null)
            {
                return string.Empty;
            }
            System.Web.HttpRequest request = System.Web.HttpContext.Current.Request;
            return string.Format("{0}://{1}{2}", request.Url.Scheme, request.Url.Authority, request.ApplicationPath);
        }

        /// <summary>
        /// An attribute counts as included only when its name setting holds a non-empty value; both
        /// claim builders use this to pick which attributes emit claims.
        /// </summary>
        public static bool SAMLAttributeToInclude(eSAMLAttributeSetting index)
        {
            return MFA.Utilities.Tools.ReadAppSettings(index.ToName(), "").IsNotNullOrEmpty();
        }

        public static string SAMLAttributeFriendlyName(eSAMLAttributeSetting index)
        {
            return MFA.Utilities.Tools.ReadAppSettings(index.ToName(), "");
        }

        /// <summary>
        /// Returns the configured namespace only when the attribute's name and namespace settings
        /// are both non-empty and the namespace parses as an absolute URI. Otherwise it falls back
        /// to a built-in namespace for the attributes in the switch, even when the attribute has no
        /// name configured, and to an empty string for every other member.
        /// </summary>
        public static string SAMLAttributeNameSpace(eSAMLAttributeSetting index)
        {
            string name = MFA.Utilities.Tools.ReadAppSettings(index.ToName(), "");
            string configuredNameSpace = MFA.Utilities.Tools.ReadAppSettings(index.ToNameSpace(), "");
            string nameSpace = configuredNameSpace;
            bool isAbsoluteUri = true;
            // A relative or malformed namespace throws or fails the absolute check here, and that
            // clears isAbsoluteUri, so the built-in default is used instead of the configured value.
            try
            {
                var uri = new Uri(nameSpace);
                if (!uri.IsAbsoluteUri)
                {
                    isAbsoluteUri = false;
                }
            }
            catch
            {
                isAbsoluteUri = false;
            }
            if (!name.IsNullOrEmpty() && !configuredNameSpace.IsNullOrEmpty() && isAbsoluteUri)
                return configuredNameSpace;

            switch (index)
            {
                case eSAMLAttributeSetting._2:
                    nameSpace = ClaimNamespace.Email;
                    break;
                case eSAMLAttributeSetting._3:
                    nameSpace = ClaimNamespace.GivenName;
                    break;
                case eSAMLAttributeSetting._4:
                    nameSpace = ClaimNamespace.UPN;
                    break;
                case eSAMLAttributeSetting._5:
                    nameSpace = ClaimNamespace.SurName;
                    break;
                case eSAMLAttributeSetting._6:
                    nameSpace = ClaimNamespace.HomePhone;
                    break;
                case eSAMLAttributeSetting._7:
                    nameSpace = ClaimNamespace.MobilePhone;
                    break;
                case eSAMLAttributeSetting._8:
                    nameSpace = ClaimNamespace.OtherPhone;
                    break;
                case eSAMLAttributeSetting._9:
                    nameSpace = ClaimNamespace.StreetAddress;
                    break;
                case eSAMLAttributeSetting._10:
                    nameSpace = ClaimNamespace.PPID;
                    break;
                default:
                    nameSpace = "";
                    break;
            }
            return nameSpace;
        }

        public static string SAMLAttributeFormat(eSAMLAttributeSetting index)
        {
            return MFA.Utilities.Tools.ReadAppSettings(index.ToFormat(), "");
        }

        /// <summary>
        /// Unlike SAEnvironment.GetSAMLUserName, this passes false and the given context user to
        /// GetCaseData rather than true and null, along with the subject-id setting and the user
        /// name.
        /// </summary>
        public static string SAMLSubjectName(string username, MFA.WebControls.Interfaces.IContextUser ctxUser)
        {
            return MFA.Utilities.Tools.GetCaseData(MFA.Utilities.Tools.ReadAppSettings(cAppSettingIndex.SAML_SUBJECT_ID, ""), username, username, false, ctxUser);
        }

        public static string SAMLSubjectNameFormat
        {
            get
            {
                return MFA.Utilities.Tools.ReadAppSettings(cAppSettingIndex.SAML_SUBJECT_FORMAT, "");
            }
        }

        /// <summary>
        /// Defaults to false; when true, both claim builders pass the NameIdentifier value through
        /// SAEnvironment.GetBase64Value.
        /// </summary>
        public static bool SAMLSubjectNameBase64Encoded
        {
            get
            {
                return MFA.Utilities.Tools.ReadBooleanAppSettings(cAppSettingIndex.SAML_SUBJECT_BASE64_ENCODED, false);
            }
        }

        /// <summary>
        /// The issuer, reply URL, audience and consumer URL each default to an empty string when
        /// unset.
        /// </summary>
        public static string SAMLTokenIssuer
        {
            get
            {
                return MFA.Utilities.Tools.ReadAppSettings("SAMLIssuer", "");
            }
        }

        public static string SAMLWSReplyUrl
        {
            get
            {
                return MFA.Utilities.Tools.ReadAppSettings("SAMLTargetURL", "");
            }
        }

        public static string SAMLAudience
        {
            get
            {
                return MFA.Utilities.Tools.ReadAppSettings("SAMLAudience", "");
            }
        }

        public static string SAMLConsumer
        {
            get
            {
                return MFA.Utilities.Tools.ReadAppSettings("SAMLConsumerURL", "");
            }
        }

        /// <summary>
        /// Minutes, default 5, giving 00:05:00; a setting of 10 gives 00:10:00.
        /// </summary>
        public static TimeSpan MaxClockSkew
        {
            get
            {
                return new TimeSpan(0, MFA.Utilities.Tools.ReadIntAppSettings("MaxClockSkewMinutes", 5), 0);
            }
        }

        /// <summary>
        /// Whole hours, default 1.
        /// </summary>
        public static TimeSpan SAMLTokenLifeTimeInHour
        {
            get
            {
                return new TimeSpan(MFA.Utilities.Tools.ReadIntAppSettings("SAMLValidHours", 1), 0, 0);
            }
        }

        /// <summary>
        /// Always one hour past the lifetime: the default lifetime of 1 hour gives 2 hours, and a
        /// setting of 8 gives 9.
        /// </summary>
        public static TimeSpan SAMLTokenMaxTimeInHour
        {
            get
            {
                return SAMLTokenLifeTimeInHour.Add(new TimeSpan(1, 0, 0));
            }
        }

        /// <summary>
        /// Token signing reuses the SSL certificate from ApplianceEnvironment.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 ServerSigningCertificate
        {
            get
            {
                return NorsaNo.Environment.ApplianceEnvironment.Certificate.SSLCert;
            }
        }

        public static string WSFederationVersion
        {
            get
            {
                // Defaults to "1.2" when unset.
                return MFA.Utilities.Tools.ReadAppSettings("WSFed.Version", "1.2");
            }
        }

        public static string WSFederationSigningAlgo
        {
            get
            {
                // Defaults to "SHA1" when the setting is absent.
                return MFA.Utilities.Tools.ReadAppSettings("WSFed.SigningAlg", "SHA1");
            }
        }

        public static bool EncryptSamlPayload
        {
            get
            {
                // Only the exact text "1" turns encryption on; "true", " 1" or an unset value
                // leave it off.
                return MFA.Utilities.Tools.ReadAppSettings("EncryptSAMLAssertion", "") == "1";
            }
        }

        /// <summary>
        /// Maps the user's UPN domain to an issuer name through the DynamicIssuerUPNList setting,
        /// entries "issuer|suffix" separated by commas. It returns an empty string when the feature
        /// is off, the UPN is empty or has no '@', or no suffix matches.
        /// </summary>
        public static string GetIssuerFromUpnSuffix(string userId)
        {
            var domain = string.Empty;
            var issuerName = string.Empty;
            var upn = string.Empty;
            if (MFA.Utilities.Tools.ReadBooleanAppSettings(ClaimNamespace.DynamicIssuerEnabled))
            {
                // Strips a DOMAIN\ prefix and lowercases the rest, so "CORP\Jane" becomes "jane";
                // a name without a backslash keeps its case.
                if (userId.Contains(@"\"))
                    userId = userId.Substring(userId.IndexOf(@"\") + 1).ToLower();

                Debug.Show(
                    $@"[SASetting].[GetIssuerFromUpnSuffix]: Loading profile for: {userId}");
                // HttpContext.User and the profile are switched to this user before the context
                // user is fetched, and these side effects outlast this call.
                SAEnvironment.SetASPPrincipal(userId);
                SAEnvironment.InitializeProfile(userId);

                MFA.WebControls.Interfaces.IContextUser ctxUser;
                // With no MFACurrentUser in the session the user is looked up by id; otherwise the
                // parameterless GetUser is used and userId is not passed to it.
                if (System.Web.HttpContext.Current.Session["MFACurrentUser"] == null)
                    ctxUser = NorsaNo.Foundation.TransformationEngine.GetUser(userId);
                else
                    ctxUser = NorsaNo.Foundation.TransformationEngine.GetUser();

                // The UPN text is resolved from the DynamicIssuerUpnAttr setting through
                // GetCaseData against the context user just fetched.
                upn = MFA.Utilities.Tools.GetCaseData(MFA.Utilities.Tools.ReadAppSettings(ClaimNamespace.DynamicIssuerUpnAttr, ""), userId, "9", false, ctxUser);
                Debug.Show(
                    $@"[SASetting].[GetIssuerFromUpnSuffix]: Retrieved UPN value - {upn}");

                // A UPN without '@' skips the lookup, so issuerName stays empty.
                if (upn.IsNotNullOrEmpty() && upn.Contains("@"))
                {
                    // Takes the text after the first '@'.
                    domain = upn.Split('@')[1].Trim();

                    Debug.Show(
                        $@"[SASetting].[GetIssuerFromUpnSuffix]: Lookup issuer for domain - {domain}");

                    // Entries are checked in order, comparing case-insensitively after trimming,
                    // and the first match wins: with
                    // "IssuerA|corp.example.com,IssuerB|lab.example.com" a domain of
                    // "LAB.example.com" yields "IssuerB". Every entry needs a '|', since
                    // Split('|')[1] throws on an entry without one, and an empty setting still
                    // yields one empty entry.
                    var upnList = MFA.Utilities.Tools.ReadAppSettings(ClaimNamespace.DynamicIssuerUPNList, "").Split(',');

                    foreach (var mapping in upnList)
                    {
                        Debug.Show(
                            $@"[SASetting].[GetIssuerFromUpnSuffix]: Comparing against - {mapping}");

                        var upnSuffix = mapping.Split('|')[1].Trim();

                        if (string.Compare(domain, upnSuffix, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            issuerName = mapping.Split('|')[0].Trim();
                            break;
                        }
                    }
                }

                Debug.Show(
                    $@"[SASetting].[GetIssuerFromUpnSuffix]: Found mapped issuer - {issuerName}");
            }

            return issuerName;
        }

        /// <summary>
        /// Same lookup as the string overload, but the UPN comes from the claim that
        /// PopulateClaimsIdentity adds under IssuerUPNClaimName, so no profile, session or
        /// HttpContext.User is touched; with no such claim, upn is null.
        /// </summary>
        public static string GetIssuerFromUpnSuffix(System.Security.Claims.ClaimsPrincipal claimsPrincipal)
        {
            var domain = string.Empty;
            var issuerName = string.Empty;
            var upn = string.Empty;
            if (MFA.Utilities.Tools.ReadBooleanAppSettings(ClaimNamespace.DynamicIssuerEnabled))
            {
                var upnClaim = claimsPrincipal.Claims.FirstOrDefault(c => c.Type == ClaimNamespace.IssuerUPNClaimName);
                upn = upnClaim?.Value;
                Debug.Show(
                    $@"[SASetting].[GetIssuerFromUpnSuffix]: Retrieved UPN value - {upn}");

                if (upn.IsNotNullOrEmpty() && upn.Contains("@"))
                {
                    domain = upn.Split('@')[1].Trim();

                    Debug.Show(
                        $@"[SASetting].[GetIssuerFromUpnSuffix]: Lookup issuer for domain - {domain}");

                    var upnList = MFA.Utilities.Tools.ReadAppSettings(ClaimNamespace.DynamicIssuerUPNList, "").Split(',');

                    foreach (var mapping in upnList)
                    {
                        Debug.Show(
                            $@"[SASetting].[GetIssuerFromUpnSuffix]: Comparing against - {mapping}");

                        var upnSuffix = mapping.Split('|')[1].Trim();

                        if (string.Compare(domain, upnSuffix, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            issuerName = mapping.Split('|')[0].Trim();
                            break;
                        }
                    }
                }

                Debug.Show(
                    $@"[SASetting].[GetIssuerFromUpnSuffix]: Found mapped issuer - {issuerName}");
            }

            return issuerName;
        }

        /// <summary>
        /// Builds a fresh identity from the context user: the NameIdentifier claim first, then one
        /// claim per included attribute, with values resolved by GetCaseData. Created without an
        /// authentication type, the identity reports IsAuthenticated as false.
        /// </summary>
        public static System.Security.Claims.ClaimsIdentity GetClaimsIdentity(string username)
        {
            var result = new System.Security.Claims.ClaimsIdentity();
            Debug.Show($@"[SASetting].[GetClaimsIdentity]: Username Unparsed = {username}");
            if (username.Contains(@"\"))
                username = username.Substring(username.IndexOf(@"\") + 1).ToLower();
            Debug.Show($@"[SASetting].[GetClaimsIdentity]: Username Parsed = {username}");

            MFA.WebControls.Interfaces.IContextUser ctxUser;
            if (System.Web.HttpContext.Current.Session["MFACurrentUser"] == null)
                ctxUser = NorsaNo.Foundation.TransformationEngine.GetUser(username);
            else
                ctxUser = NorsaNo.Foundation.TransformationEngine.GetUser();

            var nameIdValue = SAMLSubjectName(username, ctxUser);

            Debug.Show($@"[SASetting].[GetClaimsIdentity]: Creating NameIdentifier with {nameIdValue}");

            if (SAMLSubjectNameBase64Encoded)
            {
                nameIdValue = SAEnvironment.GetBase64Value(nameIdValue);
                Debug.Show($@"[SASetting].[GetClaimsIdentity]: Base64 encoded NameIdentifier = {nameIdValue}");
            }

            // The NameIdentifier claim is added even when its value is empty, and its format
            // travels as a claim property rather than in the value.
            var nameIdentifier =
                new System.Security.Claims.Claim(ClaimNamespace.NameIdentifier, nameIdValue);
            nameIdentifier.Properties.Add(ClaimNamespace.ClaimFormat, SAMLSubjectNameFormat);
            result.AddClaim(nameIdentifier);

            // Every enum member is tried; a failure on one attribute is logged by the catch below,
            // and the loop moves on to the next.
            foreach (eSAMLAttributeSetting attribute in Enum.GetValues(typeof(eSAMLAttributeSetting)))
            {
                if (SAMLAttributeToInclude(attribute))
                {
                    try
                    {
                        Debug.Show($@"[SASetting].[GetClaimsIdentity]: Attempting to add claim for {attribute.ToName()}");

                        var value = MFA.Utilities.Tools.GetCaseData(MFA.Utilities.Tools.ReadAppSettings(attribute.ToValue(), ""), username, "", false, ctxUser);
                        // The claim type is the raw namespace setting, not SAMLAttributeNameSpace,
                        // so an attribute without a configured namespace is skipped below instead
                        // of getting a built-in default.
                        var type = MFA.Utilities.Tools.ReadAppSettings(attribute.ToNameSpace(), "");
                        var format = MFA.Utilities.Tools.ReadAppSettings(attribute.ToFormat(), "");

                        // A missing value or type skips the attribute with only a debug line, so
                        // no claim is emitted for it.
                        if (value.IsNullOrEmpty() || type.IsNullOrEmpty())
                        {
                            Debug.Show(
                                $@"[SASetting].[GetClaimsIdentity]: Empty property value for {attribute.ToValue()}");
                            continue;
                        }

                        if (format.Equals("GroupList", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Splits on ';' if the value has one, else on ','; "a;b,c" gives "a"
                            // and "b,c". Items are not trimmed, so "a, b" gives "a" and " b", and
                            // empty items from "a,,b" add no claim.
                            var list = value.Split(value.Contains(";") ? ';' : ',');

                            Debug.Show(
                                $@"[SASetting].[GetClaimsIdentity]: Adding {list.Length} role claims with Type = {type}, Format = {format}");

                            foreach (var item in list)
                            {
                                if (item.IsNotNullOrEmpty())
                                {
                                    result.AddClaim(new System.Security.Claims.Claim(type, item));
                                }
                            }
                        }
                        else if (format.Equals("Base64Encoded", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Encoding follows SAEnvironment.GetBase64Value, so a GUID value is
                            // encoded from its raw bytes rather than its text.
                            value = SAEnvironment.GetBase64Value(value);
                            result.AddClaim(new System.Security.Claims.Claim(type, value));

                            Debug.Show(
                                $@"[SASetting].[GetClaimsIdentity]: Adding claim with Value = {value}, Type = {type}, Format = {format}");
                        }
                        else
                        {
                            result.AddClaim(new System.Security.Claims.Claim(type, value));

                            Debug.Show(
                                $@"[SASetting].[GetClaimsIdentity]: Adding claim with Value = {value}, Type = {type}, Format = {format}");
                        }

                    }
                    catch (Exception ex)
                    {
                        Debug.Show(
                            $@"[SASetting].[GetClaimsIdentity]: Exception occurred, {ex}");
                    }


                }

            }

            return result;
        }

        /// <summary>
        /// Adds claims to an existing identity, reading values from the ASP.NET profile of
        /// identity.Name through GetProfilePropertyValue instead of GetCaseData. The name is
        /// stripped of any DOMAIN\ prefix and always lowercased, so "CORP\Jane" and "Jane" both
        /// load the profile "jane".
        /// </summary>
        public static void PopulateClaimsIdentity(System.Security.Claims.ClaimsIdentity identity)
        {
            var profile = System.Web.Profile.ProfileBase.Create(identity.Name.Contains("\\")
                ? identity.Name.Substring(identity.Name.IndexOf("\\", StringComparison.InvariantCultureIgnoreCase) + 1).ToLower()
                : identity.Name.ToLower());

            var upn = GetProfilePropertyValue(profile, ClaimNamespace.DynamicIssuerUpnAttr);
            // The ClaimsPrincipal overload of GetIssuerFromUpnSuffix later reads this claim; it is
            // added only when the profile yields a value.
            if (!string.IsNullOrEmpty(upn)) identity.AddClaim(new System.Security.Claims.Claim(ClaimNamespace.IssuerUPNClaimName, upn));

            var nameIdValue = GetProfilePropertyValue(profile, cAppSettingIndex.SAML_SUBJECT_ID);
            // Unlike GetClaimsIdentity, the subject value comes from the profile and is encoded
            // only when non-empty; the NameIdentifier claim is added either way.
            if (SAMLSubjectNameBase64Encoded && !string.IsNullOrEmpty(nameIdValue))
            {
                nameIdValue = SAEnvironment.GetBase64Value(nameIdValue);
                Debug.Show($@"[SASetting].[GetClaimsIdentity]: Base64 encoded NameIdentifier = {nameIdValue}");
            }
            Debug.Show($@"[SASetting].[GetClaimsIdentity]: Creating NameIdentifier with {nameIdValue}");

            var nameIdentifier = new System.Security.Claims.Claim(ClaimNamespace.NameIdentifier, nameIdValue);
            nameIdentifier.Properties.Add(ClaimNamespace.ClaimFormat, SAMLSubjectNameFormat);
            identity.AddClaim(nameIdentifier);

            foreach (eSAMLAttributeSetting attribute in Enum.GetValues(typeof(eSAMLAttributeSetting)))
            {
                if (SAMLAttributeToInclude(attribute))
                {
                    try
                    {
                        Debug.Show($@"[SASetting].[GetClaimsIdentity]: Attempting to add claim for {attribute.ToName()}");

                        var value = GetProfilePropertyValue(profile, attribute.ToValue());
                        // As in GetClaimsIdentity, the type is the raw namespace setting, and the
                        // same GroupList, Base64Encoded and plain branches follow.
                        var type = MFA.Utilities.Tools.ReadAppSettings(attribute.ToNameSpace(), "");
                        var format = MFA.Utilities.Tools.ReadAppSettings(attribute.ToFormat(), "");

                        if (value.IsNullOrEmpty() || type.IsNullOrEmpty())
                        {
                            Debug.Show($@"[SASetting].[GetClaimsIdentity]: Empty property value for {attribute.ToValue()}");
                            continue;
                        }

                        if (format.Equals("GroupList", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var list = value.Split(value.Contains(";") ? ';' : ',');

                            Debug.Show($@"[SASetting].[GetClaimsIdentity]: Adding {list.Length} role claims with Type = {type}, Format = {format}");

                            foreach (var item in list)
                            {
                                if (item.IsNotNullOrEmpty())
                                {
                                    identity.AddClaim(new System.Security.Claims.Claim(type, item));
                                }
                            }
                        }
                        else if (format.Equals("Base64Encoded", StringComparison.InvariantCultureIgnoreCase))
                        {
                            value = SAEnvironment.GetBase64Value(value);
                            identity.AddClaim(new System.Security.Claims.Claim(type, value));

                            Debug.Show($@"[SASetting].[GetClaimsIdentity]: Adding claim with Value = {value}, Type = {type}, Format = {format}");
                        }
                        else
                        {
                            identity.AddClaim(new System.Security.Claims.Claim(type, value));

                            Debug.Show($@"[SASetting].[GetClaimsIdentity]: Adding claim with Value = {value}, Type = {type}, Format = {format}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.Show($@"[SASetting].[GetClaimsIdentity]: Exception occurred, {ex.ToString()}");
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a setting whose value is an index into a profile value: an unset index gives an
        /// empty string, "0" gives the profile's user name, "21" to "25" read GlobalAuxID1 to
        /// GlobalAuxID5 from app settings, and any other index is mapped to a profile property
        /// name. For example, an index of "23" returns AppSettings["GlobalAuxID3"], which is null
        /// when that key is absent.
        /// </summary>
        private static string GetProfilePropertyValue(System.Web.Profile.ProfileBase profile, string appSettingKey)
        {
            var index = MFA.Utilities.Tools.ReadAppSettings(appSettingKey);
            if (string.IsNullOrEmpty(index))
                return string.Empty;

            // Index "0" is checked before the switch and returns the name the profile was created
            // with, which is the lowercased name in PopulateClaimsIdentity.
            if ("0" == index)
            {
                return profile.UserName;
            }
            switch (index)
            {
                case "21":
                    return System.Configuration.ConfigurationManager.AppSettings["GlobalAuxID1"];
                case "22":
                    return System.Configuration.ConfigurationManager.AppSettings["GlobalAuxID2"];
                case "23":
                    return System.Configuration.ConfigurationManager.AppSettings["GlobalAuxID3"];
                case "24":
                    return System.Configuration.ConfigurationManager.AppSettings["GlobalAuxID4"];
                case "25":
                    return System.Configuration.ConfigurationManager.AppSettings["GlobalAuxID5"];
            }

            var property = MFA.Utilities.Tools.GetProfilePropertyFromIndex(index);
            if (string.IsNullOrEmpty(property))
                return string.Empty;

            // A property with no value gives an empty string.
            return profile.GetPropertyValue(property)?.ToString() ?? string.Empty;
        }
    }
}

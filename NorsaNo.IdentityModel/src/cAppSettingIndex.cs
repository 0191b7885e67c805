/*
 * Holds the appSettings key names for SAML subject and attribute settings, a custom workflow, a
 * post-auth cookie, a shared secret and OAuth2 clients, and maps each numbered SAML attribute slot
 * to its keys. cAppSettingIndex only stores key text and reads nothing itself. NorsaNoExtension
 * turns an eSAMLAttributeSetting into the key for one of five properties of that slot, and
 * ToSettingValue then looks that key up in the application's configuration. Callers chain the two:
 * slot _2 with ToValue gives "SAMLAttr2Value", which ToSettingValue reads. ToSettingValue keeps no
 * copy of its own, so each call queries ConfigurationManager.AppSettings again.
 */
using System;

namespace NorsaNo.IdentityModel
{
    /// <summary>
    /// Each string here must match an appSettings entry name in the configuration file. If a value
    /// is renamed here but not in the file, ToSettingValue returns null for that setting instead of
    /// failing loudly.
    /// </summary>
    internal static class cAppSettingIndex
    {
        /// <summary>
        /// These SAML-wide keys are not tied to a numbered attribute slot, so none of the extension
        /// methods below ever returns them. They are read by passing the field directly, e.g.
        /// SAML_VERSION.ToSettingValue() reads "SAMLVersion".
        /// </summary>
        public static readonly string SAML_VERSION = "SAMLVersion";
        public static readonly string SAML_SUBJECT_ID = "SAMLUserIDField";
        public static readonly string SAML_SUBJECT_FORMAT = "SAMLNameID";
        public static readonly string SAML_SUBJECT_BASE64_ENCODED = "SAMLNameIDBase64Encoded";

        #region SAMLAttr1

        /// <summary>
        /// Every slot from 1 to 10 has the same five keys, written as SAMLAttr{n} followed by Name,
        /// NameSpace, Format, Value or FilteredGroup. Adding a slot needs five keys here, a
        /// matching enum member, and a case in each of the five switches below. Otherwise that slot
        /// reaches a default branch and throws.
        /// </summary>
        public static readonly string SAML_ATTRIBUTE_1_NAME = "SAMLAttr1Name";
        public static readonly string SAML_ATTRIBUTE_1_NAMESPACENAME = "SAMLAttr1NameSpace";
        public static readonly string SAML_ATTRIBUTE_1_FORMAT = "SAMLAttr1Format";
        public static readonly string SAML_ATTRIBUTE_1_VALUE = "SAMLAttr1Value";
        public static readonly string SAML_ATTRIBUTE_1_FILTEREDGROUP = "SAMLAttr1FilteredGroup";

        #endregion

        #region SAMLAttr2

        public static readonly string SAML_ATTRIBUTE_2_NAME = "SAMLAttr2Name";
        public static readonly string SAML_ATTRIBUTE_2_NAMESPACENAME = "SAMLAttr2NameSpace";
        public static readonly string SAML_ATTRIBUTE_2_FORMAT = "SAMLAttr2Format";
        public static readonly string SAML_ATTRIBUTE_2_VALUE = "SAMLAttr2Value";
        public static readonly string SAML_ATTRIBUTE_2_FILTEREDGROUP = "SAMLAttr2FilteredGroup";

        #endregion

        #region SAMLAttr3

        public static readonly string SAML_ATTRIBUTE_3_NAME = "SAMLAttr3Name";
        public static readonly string SAML_ATTRIBUTE_3_NAMESPACENAME = "SAMLAttr3NameSpace";
        public static readonly string SAML_ATTRIBUTE_3_FORMAT = "SAMLAttr3Format";
        public static readonly string SAML_ATTRIBUTE_3_VALUE = "SAMLAttr3Value";
        public static readonly string SAML_ATTRIBUTE_3_FILTEREDGROUP = "SAMLAttr3FilteredGroup";

        #endregion

        #region SAMLAttr4

        public static readonly string SAML_ATTRIBUTE_4_NAME = "SAMLAttr4Name";
        public static readonly string SAML_ATTRIBUTE_4_NAMESPACENAME = "SAMLAttr4NameSpace";
        public static readonly string SAML_ATTRIBUTE_4_FORMAT = "SAMLAttr4Format";
        public static readonly string SAML_ATTRIBUTE_4_VALUE = "SAMLAttr4Value";
        public static readonly string SAML_ATTRIBUTE_4_FILTEREDGROUP = "SAMLAttr4FilteredGroup";

        #endregion

        #region SAMLAttr5

        public static readonly string SAML_ATTRIBUTE_5_NAME = "SAMLAttr5Name";
        public static readonly string SAML_ATTRIBUTE_5_NAMESPACENAME = "SAMLAttr5NameSpace";
        public static readonly string SAML_ATTRIBUTE_5_FORMAT = "SAMLAttr5Format";
        public static readonly string SAML_ATTRIBUTE_5_VALUE = "SAMLAttr5Value";
        public static readonly string SAML_ATTRIBUTE_5_FILTEREDGROUP = "SAMLAttr5FilteredGroup";


        #endregion

        #region SAMLAttr6

        public static readonly string SAML_ATTRIBUTE_6_NAME = "SAMLAttr6Name";
        public static readonly string SAML_ATTRIBUTE_6_NAMESPACENAME = "SAMLAttr6NameSpace";
        public static readonly string SAML_ATTRIBUTE_6_FORMAT = "SAMLAttr6Format";
        public static readonly string SAML_ATTRIBUTE_6_VALUE = "SAMLAttr6Value";
        public static readonly string SAML_ATTRIBUTE_6_FILTEREDGROUP = "SAMLAttr6FilteredGroup";

        #endregion

        #region SAMLAttr7 

        public static readonly string SAML_ATTRIBUTE_7_NAME = "SAMLAttr7Name";
        public static readonly string SAML_ATTRIBUTE_7_NAMESPACENAME = "SAMLAttr7NameSpace";
        public static readonly string SAML_ATTRIBUTE_7_FORMAT = "SAMLAttr7Format";
        public static readonly string SAML_ATTRIBUTE_7_VALUE = "SAMLAttr7Value";
        public static readonly string SAML_ATTRIBUTE_7_FILTEREDGROUP = "SAMLAttr7FilteredGroup";

        #endregion

        #region SAMLAttr8

        public static readonly string SAML_ATTRIBUTE_8_NAME = "SAMLAttr8Name";
        public static readonly string SAML_ATTRIBUTE_8_NAMESPACENAME = "SAMLAttr8NameSpace";
        public static readonly string SAML_ATTRIBUTE_8_FORMAT = "SAMLAttr8Format";
        public static readonly string SAML_ATTRIBUTE_8_VALUE = "SAMLAttr8Value";
        public static readonly string SAML_ATTRIBUTE_8_FILTEREDGROUP = "SAMLAttr8FilteredGroup";

        #endregion

        #region SAMLAttr9

        public static readonly string SAML_ATTRIBUTE_9_NAME = "SAMLAttr9Name";
        public static readonly string SAML_ATTRIBUTE_9_NAMESPACENAME = "SAMLAttr9NameSpace";
        public static readonly string SAML_ATTRIBUTE_9_FORMAT = "SAMLAttr9Format";
        public static readonly string SAML_ATTRIBUTE_9_VALUE = "SAMLAttr9Value";
        public static readonly string SAML_ATTRIBUTE_9_FILTEREDGROUP = "SAMLAttr9FilteredGroup";

        #endregion

        #region SAMLAttr10

        /// <summary>
        /// Slot 10 follows the same pattern with a two-digit number, so its keys read
        /// "SAMLAttr10Name" and so on, not a padded form like "SAMLAttr010Name".
        /// </summary>
        public static readonly string SAML_ATTRIBUTE_10_NAME = "SAMLAttr10Name";
        public static readonly string SAML_ATTRIBUTE_10_NAMESPACENAME = "SAMLAttr10NameSpace";
        public static readonly string SAML_ATTRIBUTE_10_FORMAT = "SAMLAttr10Format";
        public static readonly string SAML_ATTRIBUTE_10_VALUE = "SAMLAttr10Value";
        public static readonly string SAML_ATTRIBUTE_10_FILTEREDGROUP = "SAMLAttr10FilteredGroup";

        #endregion


        /// <summary>
        /// These general keys are read directly by field rather than through a slot mapping.
        /// POSTAUTH_COOKIE_NAME shares its text with COOKIE_POSTAUTH_NAME further down, so either
        /// field reaches the same entry.
        /// </summary>
        public static readonly string WORKFLOW_CUSTOM_INTEGRATION = "CustomIntegration";
        public static readonly string POSTAUTH_COOKIE_NAME = "PostAuthCookieName";
        public static readonly string NORSANO_SET_SHARED_SECRET = "SetSharedSecret";


    

        #region OAuth2

        /// <summary>
        /// Some key texts do not repeat their field names: OAUTH2_ALLOW_IMPLICIT holds
        /// "OAuth2_Implicit" and OAUTH2_CLIENTREDIRECT holds "OAuth2_RedirectUrl". Configuration
        /// entries must be written with the string values exactly as they appear here, not with the
        /// field names.
        /// </summary>
        public static readonly string OAUTH2_CLIENTNAME = "OAuth2_ClientName";
        public static readonly string OAUTH2_CLIENTID = "OAuth2_ClientID";
        public static readonly string OAUTH2_CLIENTSECRET = "OAuth2_ClientSecert";
        public static readonly string OAUTH2_CLIENTREDIRECT = "OAuth2_RedirectUrl";
        public static readonly string OAUTH2_CHECKCONSENT = "OAuth2_CheckConset";
        public static readonly string OAUTH2_ALLOW_CODE = "OAuth2_AllowCode";
        public static readonly string OAUTH2_ALLOW_IMPLICIT = "OAuth2_Implicit";
        public static readonly string OAUTH2_DATASTORE = "OAuth2_DataStore";

        #region Client Info

        /// <summary>
        /// Each external provider has four keys. The first is the bare OAuthClient{Provider} name,
        /// and the other three add the suffix DataStore, ClientID or ClientSecret to it.
        /// </summary>
        public static readonly string OAUTH2_CLIENT_FACEBOOK = "OAuthClientFacebook";
        public static readonly string OAUTH2_CLIENT_FACEBOOK_DATASTORE = "OAuthClientFacebookDataStore";
        public static readonly string OAUTH2_CLIENT_FACEBOOK_CLIENTID = "OAuthClientFacebookClientID";
        public static readonly string OAUTH2_CLIENT_FACEBOOK_CLIENTSECRET = "OAuthClientFacebookClientSecret";


        public static readonly string OAUTH2_CLIENT_GOOGLE = "OAuthClientGoogle";
        public static readonly string OAUTH2_CLIENT_GOOGLE_DATASTORE = "OAuthClientGoogleDataStore";
        public static readonly string OAUTH2_CLIENT_GOOGLE_CLIENTID = "OAuthClientGoogleClientID";
        public static readonly string OAUTH2_CLIENT_GOOGLE_CLIENTSECRET = "OAuthClientGoogleClientSecret";

        public static readonly string OAUTH2_CLIENT_WINDOWSLIVE = "OAuthClientWindowsLive";
        public static readonly string OAUTH2_CLIENT_WINDOWSLIVE_DATASTORE = "OAuthClientWindowsLiveDataStore";
        public static readonly string OAUTH2_CLIENT_WINDOWSLIVE_CLIENTID = "OAuthClientWindowsLiveClientID";
        public static readonly string OAUTH2_CLIENT_WINDOWSLIVE_CLIENTSECRET = "OAuthClientWindowsLiveClientSecret";

        /// <summary>
        /// The LinkedIn keys use the text "Linkedin" with a lowercase i, so configuration entries
        /// must use that form.
        /// </summary>
        public static readonly string OAUTH2_CLIENT_LINKEDIN = "OAuthClientLinkedin";
        public static readonly string OAUTH2_CLIENT_LINKEDIN_DATASTORE = "OAuthClientLinkedinDataStore";
        public static readonly string OAUTH2_CLIENT_LINKEDIN_CLIENTID = "OAuthClientLinkedinClientID";
        public static readonly string OAUTH2_CLIENT_LINKEDIN_CLIENTSECRET = "OAuthClientLinkedinClientSecret";
        #endregion
        #endregion

        /// <summary>
        /// This field holds the same key text as POSTAUTH_COOKIE_NAME, so both read one setting.
        /// Changing the text of only one of them would make the two fields point at different
        /// entries.
        /// </summary>
        public static readonly string COOKIE_POSTAUTH_NAME = "PostAuthCookieName";
        /// <summary>
        /// Holds the same key text as NORSANO_SET_SHARED_SECRET and reads the same setting.
        /// </summary>
        public static readonly string GENERAL_SHARED_SECRET = "SetSharedSecret";
    }

  
    /// <summary>
    /// The five eSAMLAttributeSetting extensions return key names only and never touch
    /// configuration. ToSettingValue extends string so it can follow any of them, e.g.
    /// eSAMLAttributeSetting._4.ToFilteredGroup().ToSettingValue() reads the entry named
    /// "SAMLAttr4FilteredGroup".
    /// </summary>
    internal static class NorsaNoExtension
    {



        #region SAML Attribute Extension

        /// <summary>
        /// Maps a slot to its Name key, e.g. _7 gives "SAMLAttr7Name". An enum variable can hold
        /// any value of its underlying type, so a number cast to eSAMLAttributeSetting that matches
        /// none of the ten cases reaches default. That case throws ArgumentException instead of
        /// returning null.
        /// </summary>
        public static string ToName(this eSAMLAttributeSetting t)
        {
            switch (t)
            {
                case eSAMLAttributeSetting._1:
                    return cAppSettingIndex.SAML_ATTRIBUTE_1_NAME;
                case eSAMLAttributeSetting._2:
                    return cAppSettingIndex.SAML_ATTRIBUTE_2_NAME;
                case eSAMLAttributeSetting._3:
                    return cAppSettingIndex.SAML_ATTRIBUTE_3_NAME;
                case eSAMLAttributeSetting._4:
                    return cAppSettingIndex.SAML_ATTRIBUTE_4_NAME;
                case eSAMLAttributeSetting._5:
                    return cAppSettingIndex.SAML_ATTRIBUTE_5_NAME;
                case eSAMLAttributeSetting._6:
                    return cAppSettingIndex.SAML_ATTRIBUTE_6_NAME;
                case eSAMLAttributeSetting._7:
                    return cAppSettingIndex.SAML_ATTRIBUTE_7_NAME;
                case eSAMLAttributeSetting._8:
                    return cAppSettingIndex.SAML_ATTRIBUTE_8_NAME;
                case eSAMLAttributeSetting._9:
                    return cAppSettingIndex.SAML_ATTRIBUTE_9_NAME;
                case eSAMLAttributeSetting._10:
                    return cAppSettingIndex.SAML_ATTRIBUTE_10_NAME;
                default:
                    throw new ArgumentException("unknown");


            }
        }

        /// <summary>
        /// Uses the same slot mapping as ToName but returns the NameSpace key, e.g. _1 gives
        /// "SAMLAttr1NameSpace". The key text ends in NameSpace even though the fields end in
        /// NAMESPACENAME. Any value outside the ten cases throws ArgumentException.
        /// </summary>
        public static string ToNameSpace(this eSAMLAttributeSetting t)
        {
            switch (t)
            {
                case eSAMLAttributeSetting._1:
                    return cAppSettingIndex.SAML_ATTRIBUTE_1_NAMESPACENAME;
                case eSAMLAttributeSetting._2:
                    return cAppSettingIndex.SAML_ATTRIBUTE_2_NAMESPACENAME;
                case eSAMLAttributeSetting._3:
                    return cAppSettingIndex.SAML_ATTRIBUTE_3_NAMESPACENAME;
                case eSAMLAttributeSetting._4:
                    return cAppSettingIndex.SAML_ATTRIBUTE_4_NAMESPACENAME;
                case eSAMLAttributeSetting._5:
                    return cAppSettingIndex.SAML_ATTRIBUTE_5_NAMESPACENAME;
                case eSAMLAttributeSetting._6:
                    return cAppSettingIndex.SAML_ATTRIBUTE_6_NAMESPACENAME;
                case eSAMLAttributeSetting._7:
                    return cAppSettingIndex.SAML_ATTRIBUTE_7_NAMESPACENAME;
                case eSAMLAttributeSetting._8:
                    return cAppSettingIndex.SAML_ATTRIBUTE_8_NAMESPACENAME;
                case eSAMLAttributeSetting._9:
                    return cAppSettingIndex.SAML_ATTRIBUTE_9_NAMESPACENAME;
                case eSAMLAttributeSetting._10:
                    return cAppSettingIndex.SAML_ATTRIBUTE_10_NAMESPACENAME;
                default:
                    throw new ArgumentException("unknow");
            }
        }

        /// <summary>
        /// Returns the Format key for a slot, e.g. _10 gives "SAMLAttr10Format". Any value outside
        /// the ten cases throws ArgumentException.
        /// </summary>
        public static string ToFormat(this eSAMLAttributeSetting t)
        {
            switch (t)
            {
                case eSAMLAttributeSetting._1:
                    return cAppSettingIndex.SAML_ATTRIBUTE_1_FORMAT;
                case eSAMLAttributeSetting._2:
                    return cAppSettingIndex.SAML_ATTRIBUTE_2_FORMAT;
                case eSAMLAttributeSetting._3:
                    return cAppSettingIndex.SAML_ATTRIBUTE_3_FORMAT;
                case eSAMLAttributeSetting._4:
                    return cAppSettingIndex.SAML_ATTRIBUTE_4_FORMAT;
                case eSAMLAttributeSetting._5:
                    return cAppSettingIndex.SAML_ATTRIBUTE_5_FORMAT;
                case eSAMLAttributeSetting._6:
                    return cAppSettingIndex.SAML_ATTRIBUTE_6_FORMAT;
                case eSAMLAttributeSetting._7:
                    return cAppSettingIndex.SAML_ATTRIBUTE_7_FORMAT;
                case eSAMLAttributeSetting._8:
                    return cAppSettingIndex.SAML_ATTRIBUTE_8_FORMAT;
                case eSAMLAttributeSetting._9:
                    return cAppSettingIndex.SAML_ATTRIBUTE_9_FORMAT;
                case eSAMLAttributeSetting._10:
                    return cAppSettingIndex.SAML_ATTRIBUTE_10_FORMAT;
                default:
                    throw new ArgumentException("unknow");
            }
        }

        /// <summary>
        /// Returns the key name "SAMLAttr{n}Value", not the configured value itself, e.g. _2 gives
        /// "SAMLAttr2Value". Pass the result to ToSettingValue to get the text stored under that
        /// key. Any value outside the ten cases throws ArgumentException.
        /// </summary>
        public static string ToValue(this eSAMLAttributeSetting t)
        {
            switch (t)
            {
                case eSAMLAttributeSetting._1:
                    return cAppSettingIndex.SAML_ATTRIBUTE_1_VALUE;
                case eSAMLAttributeSetting._2:
                    return cAppSettingIndex.SAML_ATTRIBUTE_2_VALUE;
                case eSAMLAttributeSetting._3:
                    return cAppSettingIndex.SAML_ATTRIBUTE_3_VALUE;
                case eSAMLAttributeSetting._4:
                    return cAppSettingIndex.SAML_ATTRIBUTE_4_VALUE;
                case eSAMLAttributeSetting._5:
                    return cAppSettingIndex.SAML_ATTRIBUTE_5_VALUE;
                case eSAMLAttributeSetting._6:
                    return cAppSettingIndex.SAML_ATTRIBUTE_6_VALUE;
                case eSAMLAttributeSetting._7:
                    return cAppSettingIndex.SAML_ATTRIBUTE_7_VALUE;
                case eSAMLAttributeSetting._8:
                    return cAppSettingIndex.SAML_ATTRIBUTE_8_VALUE;
                case eSAMLAttributeSetting._9:
                    return cAppSettingIndex.SAML_ATTRIBUTE_9_VALUE;
                case eSAMLAttributeSetting._10:
                    return cAppSettingIndex.SAML_ATTRIBUTE_10_VALUE;
                default:
                    throw new ArgumentException("unknow");
            }
        }

        /// <summary>
        /// Returns the FilteredGroup key for a slot, e.g. _5 gives "SAMLAttr5FilteredGroup". Like
        /// the other four mappings, it throws ArgumentException for any value outside the ten
        /// cases. A caller that loops over slots must therefore stay within the members handled
        /// here.
        /// </summary>
        public static string ToFilteredGroup(this eSAMLAttributeSetting t)
        {
            switch (t)
            {
                case eSAMLAttributeSetting._1:
                    return cAppSettingIndex.SAML_ATTRIBUTE_1_FILTEREDGROUP;
                case eSAMLAttributeSetting._2:
                    return cAppSettingIndex.SAML_ATTRIBUTE_2_FILTEREDGROUP;
                case eSAMLAttributeSetting._3:
                    return cAppSettingIndex.SAML_ATTRIBUTE_3_FILTEREDGROUP;
                case eSAMLAttributeSetting._4:
                    return cAppSettingIndex.SAML_ATTRIBUTE_4_FILTEREDGROUP;
                case eSAMLAttributeSetting._5:
                    return cAppSettingIndex.SAML_ATTRIBUTE_5_FILTEREDGROUP;
                case eSAMLAttributeSetting._6:
                    return cAppSettingIndex.SAML_ATTRIBUTE_6_FILTEREDGROUP;
                case eSAMLAttributeSetting._7:
                    return cAppSettingIndex.SAML_ATTRIBUTE_7_FILTEREDGROUP;
                case eSAMLAttributeSetting._8:
                    return cAppSettingIndex.SAML_ATTRIBUTE_8_FILTEREDGROUP;
                case eSAMLAttributeSetting._9:
                    return cAppSettingIndex.SAML_ATTRIBUTE_9_FILTEREDGROUP;
                case eSAMLAttributeSetting._10:
                    return cAppSettingIndex.SAML_ATTRIBUTE_10_FILTEREDGROUP;
                default:
                    throw new ArgumentException("unknow");
            }
        }

        /// <summary>
        /// Uses the string as a key into ConfigurationManager.AppSettings and returns the
        /// configured text. A key with no entry yields null rather than an exception, so callers
        /// need a null check before using the result. It accepts any string, not only the keys in
        /// cAppSettingIndex.
        /// </summary>
        public static string ToSettingValue(this string t)
        {
            return System.Configuration.ConfigurationManager.AppSettings[t];
        }
        #endregion
    }
}

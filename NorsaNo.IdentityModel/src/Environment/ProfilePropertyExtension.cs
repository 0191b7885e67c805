/*
 * Converts profile properties between three forms: the enum, a ProfileConstant key returned by
 * ToPropertyIndex, and a numeric code string produced by ToAppSettingValue and read back by
 * ToEnumProfileProperty. The last two must stay exact inverses for all twenty listed members, so
 * adding or renumbering a member means editing both switches together. The codes are not
 * sequential: after "9" the list jumps to "12" through "20", and Email3 and Email4 use "27" and
 * "28". Unmatched input is handled unevenly: the two enum-to-string methods return an empty
 * string, while the string-to-enum method throws.
 */
using System;

namespace NorsaNo.IdentityModel.Environment
{
    public static class ProfilePropertyExtension
    {
        /// <summary>
        /// Looks up the ProfileConstant key for a property; each of the twenty named members has
        /// its own case, and there is no computed mapping to fall back on.
        /// </summary>
        public static string ToPropertyIndex(this eProfileProperty t)
        {
            switch (t)
            {
                case eProfileProperty.FirstName:
                    return ProfileConstant.FIRST_NAME;
                case eProfileProperty.LastName:
                    return ProfileConstant.LAST_NAME;
                case eProfileProperty.Phone1:
                    return ProfileConstant.PHONE_1;
                case eProfileProperty.Phone2:
                    return ProfileConstant.PHONE_2;
                case eProfileProperty.Phone3:
                    return ProfileConstant.PHONE_3;
                case eProfileProperty.Phone4:
                    return ProfileConstant.PHONE_4;
                case eProfileProperty.Email1:
                    return ProfileConstant.EMAIL_1;
                case eProfileProperty.Email2:
                    return ProfileConstant.EMAIL_2;
                case eProfileProperty.Email3:
                    return ProfileConstant.EMAIL_3;
                case eProfileProperty.Email4:
                    return ProfileConstant.EMAIL_4;
                case eProfileProperty.AuxID1:
                    return ProfileConstant.AUXID_1;
                case eProfileProperty.AuxID2:
                    return ProfileConstant.AUXID_2;
                case eProfileProperty.AuxID3:
                    return ProfileConstant.AUXID_3;
                case eProfileProperty.AuxID4:
                    return ProfileConstant.AUXID_4;
                case eProfileProperty.AuxID5:
                    return ProfileConstant.AUXID_5;
                case eProfileProperty.AuxID6:
                    return ProfileConstant.AUXID_6;
                case eProfileProperty.AuxID7:
                    return ProfileConstant.AUXID_7;
                case eProfileProperty.AuxID8:
                    return ProfileConstant.AUXID_8;
                case eProfileProperty.AuxID9:
                    return ProfileConstant.AUXID_9;
                case eProfileProperty.AuxID10:
                    return ProfileConstant.AUXID_10;
                // Reached by any enum value without a case, such as an integer cast to
                // eProfileProperty; callers get an empty key rather than an exception.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Gives the code string stored for a property, for example Email3 gives "27"; feeding the
        /// result to ToEnumProfileProperty returns the same member.
        /// </summary>
        public static string ToAppSettingValue(this eProfileProperty t)
        {
            switch (t)
            {
                case eProfileProperty.FirstName:
                    return "1";
                case eProfileProperty.LastName:
                    return "2";
                case eProfileProperty.Phone1:
                    return "3";
                case eProfileProperty.Phone2:
                    return "4";
                case eProfileProperty.Phone3:
                    return "5";
                case eProfileProperty.Phone4:
                    return "6";
                case eProfileProperty.Email1:
                    return "7";
                case eProfileProperty.Email2:
                    return "8";
                // Email3 and Email4 break the run that ends at "8" above, so code order does not
                // follow enum member order.
                case eProfileProperty.Email3:
                    return "27";
                case eProfileProperty.Email4:
                    return "28";
                case eProfileProperty.AuxID1:
                    return "9";
                // AuxID1 takes "9" but AuxID2 starts at "12"; "10" and "11" are not produced by
                // this map.
                case eProfileProperty.AuxID2:
                    return "12";
                case eProfileProperty.AuxID3:
                    return "13";
                case eProfileProperty.AuxID4:
                    return "14";
                case eProfileProperty.AuxID5:
                    return "15";
                case eProfileProperty.AuxID6:
                    return "16";
                case eProfileProperty.AuxID7:
                    return "17";
                case eProfileProperty.AuxID8:
                    return "18";
                case eProfileProperty.AuxID9:
                    return "19";
                case eProfileProperty.AuxID10:
                    return "20";
                // An empty code here cannot be read back: ToEnumProfileProperty throws on it.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reverses ToAppSettingValue with exact string matching, so " 7" or "07" does not resolve
        /// to Email1; a null string matches no case and also lands in the default.
        /// </summary>
        public static eProfileProperty ToEnumProfileProperty (this string t)
        {
            switch (t)
            {
                case "1":
                    return eProfileProperty.FirstName;
                case "2":
                    return eProfileProperty.LastName;
                case "3":
                    return eProfileProperty.Phone1;
                case "4":
                    return eProfileProperty.Phone2;
                case "5":
                    return eProfileProperty.Phone3;
                case "6":
                    return eProfileProperty.Phone4;
                case "7":
                    return eProfileProperty.Email1;
                case "8":
                    return eProfileProperty.Email2;
                case "27":
                    return eProfileProperty.Email3;
                case "28":
                    return eProfileProperty.Email4;
                case "9":
                    return eProfileProperty.AuxID1;
                case "12":
                    return eProfileProperty.AuxID2;
                case "13":
                    return eProfileProperty.AuxID3;
                case "14":
                    return eProfileProperty.AuxID4;
                case "15":
                    return eProfileProperty.AuxID5;
                case "16":
                    return eProfileProperty.AuxID6;
                case "17":
                    return eProfileProperty.AuxID7;
                case "18":
                    return eProfileProperty.AuxID8;
                case "19":
                    return eProfileProperty.AuxID9;
                case "20":
                    return eProfileProperty.AuxID10;
                default:
                    // Every unmatched code, including the empty string, ends here; the exception
                    // carries an empty parameter name.
                    throw new ArgumentOutOfRangeException("");
            }
        }
    }
}

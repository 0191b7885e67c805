/*
 * Holds the attribute names used to read and write a user's profile fields: two name parts, four
 * phone slots, four email slots and ten auxiliary IDs. The values are readonly statics rather than
 * const, so they are read at run time and can't be used where a compile-time constant is needed,
 * such as switch case labels.
 */
using System;

namespace NorsaNo.IdentityModel.Environment
{
    /// <summary>
    /// User's profile related attribute names
    /// </summary>
    public static class ProfileConstant
    {
        public readonly static string FIRST_NAME = "FirstName";
        public readonly static string LAST_NAME = "LastName";
        public readonly static string PHONE_1 = "Phone1";
        public readonly static string PHONE_2 = "Phone2";
        public readonly static string PHONE_3 = "Phone3";
        public readonly static string PHONE_4 = "Phone4";

        public readonly static string EMAIL_1 = "Email1";
        public readonly static string EMAIL_2 = "Email2";
        public readonly static string EMAIL_3 = "Email3";
        public readonly static string EMAIL_4 = "Email4";

        /// <summary>
        /// Numbering runs from 1 to 10 with no zero padding, for example "AuxID10".
        /// </summary>
        public readonly static string AUXID_1 = "AuxID1";
        public readonly static string AUXID_2 = "AuxID2";
        public readonly static string AUXID_3 = "AuxID3";
        public readonly static string AUXID_4 = "AuxID4";
        public readonly static string AUXID_5 = "AuxID5";
        public readonly static string AUXID_6 = "AuxID6";
        public readonly static string AUXID_7 = "AuxID7";
        public readonly static string AUXID_8 = "AuxID8";
        public readonly static string AUXID_9 = "AuxID9";
        public readonly static string AUXID_10 = "AuxID10";
    }
}

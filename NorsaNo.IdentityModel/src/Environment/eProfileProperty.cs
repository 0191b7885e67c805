namespace NorsaNo.IdentityModel.Environment
{
    /// <summary>
    /// The user attributes of the profile that settings can refer to (see ProfilePropertyExtension).
    /// </summary>
    public enum eProfileProperty
    {
        FirstName,
        LastName,
        Phone1,
        Phone2,
        Phone3,
        Phone4,
        Email1,
        Email2,
        Email3,
        Email4,
        AuxID1,
        AuxID2,
        AuxID3,
        AuxID4,
        AuxID5,
        AuxID6,
        AuxID7,
        AuxID8,
        AuxID9,
        AuxID10
    }
}

using MFA.Utilities;

namespace MFC.NorsaNo.License
{
    /// <summary>
    /// The company and appliance this installation is licensed to: CompanyName, CompanyGUID,
    /// ApplianceName and ApplianceGUID, from the settings of those names.
    /// </summary>
    public static class CompanyClass
    {
        public static string GetResource(string name)
        {
            return Tools.ReadAppSettings(name);
        }
    }
}

// Stand-in for the licence server, the outside server the appliance asks for its current licence
// key. The real server cannot be had here, and this stand-in always refuses: it issues no key.
namespace LicenseServer
{
    public static class LicenseService
    {
        /// <summary>
        /// The licence key for the appliance, or null when the server refuses.
        /// </summary>
        public static string RequestLicenseKey(string applianceGuid)
        {
            return null;
        }
    }
}

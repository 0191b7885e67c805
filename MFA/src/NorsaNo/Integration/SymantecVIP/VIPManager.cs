using System.Collections.Generic;
using System.Linq;
using SymantecVIP;

namespace NorsaNo.Integration.SymantecVIP
{
    /// <summary>
    /// The users' VIP credentials, as the VIP credential service keeps them.
    /// </summary>
    public static class VIPManager
    {
        /// <summary>
        /// The user's credentials (id to name); the first one is the selected one.
        /// </summary>
        public static SortedDictionary<string, string> GetVIPCredentials(string userName, out string selected)
        {
            var credentials = VipCredentialService.GetCredentials(userName);
            selected = credentials.Keys.FirstOrDefault() ?? "";
            return credentials;
        }

        public static void SetVIPCredentials(string userName, SortedDictionary<string, string> credentials)
        {
            VipCredentialService.SetCredentials(userName, credentials);
        }
    }
}

// Stand-in for the VIP credential service, the outside service that keeps which VIP credentials
// (hardware or app tokens) each user has. The real service cannot be had here; this one keeps the
// credentials in memory, per user name, for as long as the application runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SymantecVIP
{
    public static class VipCredentialService
    {
        private static readonly ConcurrentDictionary<string, SortedDictionary<string, string>> _credentials =
            new ConcurrentDictionary<string, SortedDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The credentials of the user: credential id to name.
        /// </summary>
        public static SortedDictionary<string, string> GetCredentials(string userName)
        {
            SortedDictionary<string, string> credentials;
            return _credentials.TryGetValue(userName, out credentials) ? new SortedDictionary<string, string>(credentials) : new SortedDictionary<string, string>();
        }

        public static void SetCredentials(string userName, SortedDictionary<string, string> credentials)
        {
            _credentials[userName] = new SortedDictionary<string, string>(credentials ?? new SortedDictionary<string, string>());
        }
    }
}

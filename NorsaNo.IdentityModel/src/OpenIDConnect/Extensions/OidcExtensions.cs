using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Models;

namespace NorsaNo.IdentityModel.OpenIDConnect.Extensions
{
    public static class OidcExtensions
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 of a UTC time.
        /// </summary>
        public static long ToEpoch(this DateTime time)
        {
            return (long)(time - Epoch).TotalSeconds;
        }

        /// <summary>
        /// Seconds from the time until the end of a lifetime in hours that starts then.
        /// </summary>
        public static long ToSeconds(this DateTime time, double hours)
        {
            return (long)(time.AddHours(hours) - time).TotalSeconds;
        }

        /// <summary>
        /// The enabled client with this id and secret; null when there is none.
        /// </summary>
        public static ClientElement ValidateClient(this IEnumerable<ClientElement> clients, string clientId, string clientSecret)
        {
            return clients.FirstOrDefault(c => c.Enabled && c.Id == clientId && c.Secret == clientSecret);
        }

        /// <summary>
        /// The consents as stored in a profile property; Consent.UnzipConsents reads them back.
        /// </summary>
        public static string ZipConsents(this List<Consent> consents)
        {
            return JZip.Zip(JsonConvert.SerializeObject(consents, Formatting.None));
        }
    }
}

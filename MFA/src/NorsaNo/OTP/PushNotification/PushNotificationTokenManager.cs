/*
 * Keeps each user's push-notification devices as JSON texts in the current profile's
 * "PushNotificationTokens" property. A caller reads one user's devices into a dictionary keyed by
 * device id with GetTokens, changes that dictionary with CreateToken and AddToken, and writes it
 * back with SetTokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorsaNo.Foundation;
using Newtonsoft.Json;
using NorsaNo.Foundation.Enumeration;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.OTP.PushNotification
{
    /// <summary>
    /// A device of a user that receives push notifications from an app.
    /// </summary>
    [Serializable]
    public class PushNotificationToken : IPushNotificationToken
    {
        public string UserID { get; set; }
        public string DeviceName { get; set; }
        public string DeviceID { get; set; }
        public PushNotificationDeviceType DeviceType { get; set; }
        public string AppName { get; set; }
        public string AppID { get; set; }
        public string TokenValue { get; set; }
    }

    /// <summary>
    /// The push-notification devices of the users, kept in the profile property
    /// "PushNotificationTokens" of the current profile (one JSON text each), keyed by device id.
    /// </summary>
    public static class PushNotificationTokenManager
    {
        private const string Property = "PushNotificationTokens";

        public static Dictionary<string, IPushNotificationToken> GetTokens(string userKey)
        {
            var tokens = new Dictionary<string, IPushNotificationToken>();
            // Only string entries of the property are read, and none if it is unset.
            foreach (var json in ProfileTexts.Read(Property))
            {
                var token = JsonConvert.DeserializeObject<PushNotificationToken>(json);
                // The user match ignores case, and entries of other users are skipped; if two
                // entries share a DeviceID, the later one wins.
                if (string.Equals(token.UserID, userKey, StringComparison.InvariantCultureIgnoreCase))
                    tokens[token.DeviceID] = token;
            }
            return tokens;
        }

        public static IPushNotificationToken CreateToken(string userId, string deviceName, string deviceId, PushNotificationDeviceType deviceType, string appName, string appId, string tokenValue)
        {
            return new PushNotificationToken { UserID = userId, DeviceName = deviceName, DeviceID = deviceId, DeviceType = deviceType, AppName = appName, AppID = appId, TokenValue = tokenValue };
        }

        public static void AddToken(Dictionary<string, IPushNotificationToken> tokens, IPushNotificationToken token)
        {
            // The token must be a PushNotificationToken or the cast throws; a device id already
            // present has its token replaced.
            tokens[((PushNotificationToken)token).DeviceID] = token;
        }

        public static void SetTokens(string userKey, Dictionary<string, IPushNotificationToken> tokens, bool callSave)
        {
            // The property is replaced by exactly the dictionary's tokens, and the profile is
            // saved only when callSave is true.
            ProfileTexts.Write(Property, tokens.Values.Select(token => JsonConvert.SerializeObject(token)), callSave);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using NorsaNo.Foundation;
using MFA.Utilities;
using Newtonsoft.Json;
using NorsaNo.Foundation.Enumeration;
using NorsaNo.Foundation.Interface;
using OtpNet;

namespace NorsaNo.OTP
{
    /// <summary>
    /// Checks one-time passwords.
    /// </summary>
    public static class OTPManager
    {
        /// <summary>
        /// Checks a one-time password for a registration method. args holds {userId, oathSeed,
        /// password, tempPassword, membershipUserName, selectedVIPCredentialId}: a code that was
        /// sent (e-mail, SMS, voice, push, helpdesk) must equal the user's temporary password; an
        /// OATH code must be the TOTP of the seed (Base32) now or one step before or after. Other
        /// methods are not checked here (Undefined).
        /// </summary>
        public static VerifiedOTPStatus VerifyOTP(RegistrationMethod method, object[] args)
        {
            var oathSeed = args[1] as string;
            var password = (args[2] as string ?? "").Trim();
            var tempPassword = args[3] as string;
            switch (method)
            {
                case RegistrationMethod.eMAIL_OTP:
                case RegistrationMethod.fONE_OTP:
                case RegistrationMethod.VOICE:
                case RegistrationMethod.PUSH_NOTIFICATION:
                case RegistrationMethod.OOBHELP:
                    return !string.IsNullOrEmpty(tempPassword) && password == tempPassword ? VerifiedOTPStatus.Success : VerifiedOTPStatus.Failed;
                case RegistrationMethod.OATH:
                    if (string.IsNullOrEmpty(oathSeed) || password.Length == 0)
                        return VerifiedOTPStatus.Failed;
                    long step;
                    return new Totp(Base32Encoding.ToBytes(oathSeed)).VerifyTotp(password, out step, VerificationWindow.RfcSpecifiedNetworkDelay)
                        ? VerifiedOTPStatus.Success : VerifiedOTPStatus.Failed;
                default:
                    return VerifiedOTPStatus.Undefined;
            }
        }

        /// <summary>
        /// A new OATH seed: 20 random bytes in Base32 (32 characters).
        /// </summary>
        public static string RandomSeedKey()
        {
            return Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        }
    }

    /// <summary>
    /// An OATH token of a user's device.
    /// </summary>
    [Serializable]
    public class OATHToken : IOATHToken
    {
        public string UserID { get; set; }
        public string DeviceName { get; set; }
        public string DeviceID { get; set; }
        public string OATH { get; set; }
    }

    /// <summary>
    /// The OATH tokens of the users, kept in the profile property "OATHToken" of the current
    /// profile, one protected JSON text per token (Encryption.FormatSAData), keyed by device id.
    /// </summary>
    public static class OATHTokenManager
    {
        private const string Property = "OATHToken";

        public static Dictionary<string, IOATHToken> GetTokens(string userKey)
        {
            var tokens = new Dictionary<string, IOATHToken>();
            foreach (var data in ProfileTexts.Read(Property))
            {
                var token = JsonConvert.DeserializeObject<OATHToken>(Encryption.ParseSAData(userKey, data));
                if (string.Equals(token.UserID, userKey, StringComparison.InvariantCultureIgnoreCase))
                    tokens[token.DeviceID] = token;
            }
            return tokens;
        }

        public static IOATHToken CreateToken(string userId, string deviceName, string deviceId, string oath)
        {
            return new OATHToken { UserID = userId, DeviceName = deviceName, DeviceID = deviceId, OATH = oath };
        }

        public static void AddToken(Dictionary<string, IOATHToken> tokens, IOATHToken token)
        {
            tokens[((OATHToken)token).DeviceID] = token;
        }

        public static void RemoveTokenByDeviceID(Dictionary<string, IOATHToken> tokens, string deviceId)
        {
            tokens.Remove(deviceId);
        }

        public static void SetTokens(string userKey, Dictionary<string, IOATHToken> tokens, bool callSave)
        {
            ProfileTexts.Write(Property, tokens.Values.Select(token => Encryption.FormatSAData("", JsonConvert.SerializeObject(token), Encryption.DataVer.v2let)), callSave);
        }
    }
}

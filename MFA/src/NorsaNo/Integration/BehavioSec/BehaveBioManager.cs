using System;
using System.Web;
using BehavioSec;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.Integration.BehavioSec
{
    /// <summary>
    /// The behavioural-biometrics profile of the signed-in user.
    /// </summary>
    [Serializable]
    public class BehaveBioProfile : IBehaveBio
    {
        public string UserName { get; set; }
    }

    /// <summary>
    /// The scores of a session; Score is null when the service could give none.
    /// </summary>
    [Serializable]
    public class BehaveBioResults : IBehaveBioResults
    {
        public double? Score { get; set; }
    }

    /// <summary>
    /// Behavioural biometrics of the users, scored by the BehavioSec service.
    /// </summary>
    public static class BehaveBioManager
    {
        /// <summary>
        /// The profile of the user of the current request.
        /// </summary>
        public static IBehaveBio GetBehaveBioProfile()
        {
            var user = HttpContext.Current != null ? HttpContext.Current.User : null;
            return new BehaveBioProfile { UserName = user != null ? user.Identity.Name : "" };
        }

        public static IBehaveBioResults GetAllScores(IBehaveBio profile, DateTime lastPasswordChanged, string clientJson, string userAgent, string userHostAddress, string sessionData)
        {
            return new BehaveBioResults
            {
                Score = BehavioSecService.GetScore(((BehaveBioProfile)profile).UserName, clientJson, userAgent, userHostAddress, sessionData)
            };
        }

        public static int ResetBBData(IBehaveBio profile, string fieldName, string fieldType, string deviceType)
        {
            return BehavioSecService.Reset(((BehaveBioProfile)profile).UserName, fieldName, fieldType, deviceType);
        }
    }
}

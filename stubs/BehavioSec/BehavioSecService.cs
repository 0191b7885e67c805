// Stand-in for the behavioural-biometrics scoring service, the outside server that scores how a
// user types and moves against the user's trained profile. The real server cannot be had here;
// this one keeps no profiles, so every user is untrained: a score request reports that no score
// can be given, and a reset finds nothing to remove.
namespace BehavioSec
{
    public static class BehavioSecService
    {
        /// <summary>
        /// The score of a session's behaviour data for the user; null: no trained profile.
        /// </summary>
        public static double? GetScore(string userName, string clientJson, string userAgent, string userHostAddress, string sessionData)
        {
            return null;
        }

        /// <summary>
        /// Removes the user's trained data of a field; the number of entries removed.
        /// </summary>
        public static int Reset(string userName, string fieldName, string fieldType, string deviceType)
        {
            return 0;
        }
    }
}

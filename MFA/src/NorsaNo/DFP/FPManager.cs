using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using NorsaNo.Foundation;
using Newtonsoft.Json;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.DFP
{
    /// <summary>
    /// A device fingerprint: what the browser reported about itself.
    /// </summary>
    [Serializable]
    public class Fingerprint : IFingerprint
    {
        public string ID { get; set; }
        public string UserKey { get; set; }
        public string HostAddress { get; set; }
        public FingerprintHeaders Headers { get; set; }
        public Stack<FingerprintHistoryItem> History { get; set; }
        public string Plugins { get; set; }
        public string Fonts { get; set; }
        public string Screen { get; set; }
        public string MobileId { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public bool LocalStorage { get; set; }
        public bool SessionStorage { get; set; }
        public bool IEUserData { get; set; }
        public bool CookieEnabled { get; set; }
        public string TimeZone { get; set; }

        /// <summary>
        /// The attributes compared between fingerprints.
        /// </summary>
        internal object[] Attributes()
        {
            return new object[] { Headers == null ? null : Headers.UserAgent, Plugins, Fonts, Screen, MobileId, LocalStorage, SessionStorage, IEUserData, CookieEnabled, TimeZone };
        }
    }

    [Serializable]
    public class FPComparisonResults : IFPComparisonResults
    {
        public FPComparisonResults()
        {
            Score = -1;
        }

        public float Score { get; set; }
        public float MatchScore { get; set; }
        public float UpdateScore { get; set; }
    }

    /// <summary>
    /// Device fingerprints of the users, kept in the profile property "Fingerprints" of the
    /// current profile (one JSON text per fingerprint), and their comparison: the score of two
    /// fingerprints is the share of their attributes that are equal.
    /// </summary>
    public static class FPManager
    {
        private const string Property = "Fingerprints";

        public static IFingerprint CreateFP(string userKey, NameValueCollection headers, string plugins, string fonts, string screen, string hostAddress, string mobileId, string name, string comment, bool localStorage, bool sessionStorage, bool ieUserData, bool cookieEnabled, string timezone, string id)
        {
            var history = new Stack<FingerprintHistoryItem>();
            history.Push(new FingerprintHistoryItem { TimeStamp = DateTime.UtcNow });
            return new Fingerprint
            {
                ID = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("N") : id,
                UserKey = userKey,
                HostAddress = hostAddress,
                Headers = new FingerprintHeaders { UserAgent = headers == null ? null : headers["User-Agent"] },
                History = history,
                Plugins = plugins,
                Fonts = fonts,
                Screen = screen,
                MobileId = mobileId,
                Name = name,
                Comment = comment,
                LocalStorage = localStorage,
                SessionStorage = sessionStorage,
                IEUserData = ieUserData,
                CookieEnabled = cookieEnabled,
                TimeZone = timezone
            };
        }

        /// <summary>
        /// Compares a fingerprint with the stored ones. The result's score is that of the closest
        /// one, whose id is compId; newThreshold is the score of the stored fingerprint with the
        /// same id as fp (compNewThresholdId), or -1 when there is none.
        /// </summary>
        public static IFPComparisonResults Compare(Dictionary<string, IFingerprint> fps, IFingerprint fp, out string compId, out float newThreshold, out string compNewThresholdId)
        {
            var result = new FPComparisonResults();
            compId = null;
            newThreshold = -1;
            compNewThresholdId = null;
            foreach (var stored in fps)
            {
                var score = Score(stored.Value, fp);
                if (score > result.Score)
                {
                    result.Score = score;
                    compId = stored.Key;
                }
                if (stored.Key == fp.ID)
                {
                    newThreshold = score;
                    compNewThresholdId = stored.Key;
                }
            }
            return result;
        }

        private static float Score(IFingerprint a, IFingerprint b)
        {
            var first = ((Fingerprint)a).Attributes();
            var second = ((Fingerprint)b).Attributes();
            return (float)first.Where((value, i) => Equals(value, second[i])).Count() / first.Length;
        }

        /// <summary>
        /// Puts fp in place of the stored fingerprint id, keeping that one's history.
        /// </summary>
        public static void ReplaceFP(Dictionary<string, IFingerprint> fps, IFingerprint fp, string id)
        {
            IFingerprint old;
            if (id != null && fps.TryGetValue(id, out old) && old != fp)
            {
                ((Fingerprint)fp).History = Newest(old.History.Concat(fp.History));
                fps.Remove(id);
            }
            fps[fp.ID] = fp;
        }

        /// <summary>
        /// The history with its newest entry on top.
        /// </summary>
        private static Stack<FingerprintHistoryItem> Newest(IEnumerable<FingerprintHistoryItem> history)
        {
            return new Stack<FingerprintHistoryItem>(history.OrderBy(h => h.TimeStamp));
        }

        public static void AddFP(Dictionary<string, IFingerprint> fps, IFingerprint fp)
        {
            fps[fp.ID] = fp;
        }

        public static void RemoveFP(Dictionary<string, IFingerprint> fps, string id)
        {
            fps.Remove(id);
        }

        /// <summary>
        /// The fingerprints of the user in the current profile.
        /// </summary>
        public static Dictionary<string, IFingerprint> GetFPs(string userKey)
        {
            var fps = new Dictionary<string, IFingerprint>();
            foreach (var json in ProfileTexts.Read(Property))
            {
                var fp = JsonConvert.DeserializeObject<Fingerprint>(json);
                fp.History = Newest(fp.History ?? new Stack<FingerprintHistoryItem>());
                if (string.Equals(fp.UserKey, userKey, StringComparison.InvariantCultureIgnoreCase))
                    fps[fp.ID] = fp;
            }
            return fps;
        }

        public static void SetFPs(string userKey, Dictionary<string, IFingerprint> fps, bool callSave)
        {
            ProfileTexts.Write(Property, fps.Values.Select(fp => JsonConvert.SerializeObject(fp)), callSave);
        }

        public static void ClearFPs(bool callSave)
        {
            ProfileTexts.Write(Property, new string[0], callSave);
        }
    }
}

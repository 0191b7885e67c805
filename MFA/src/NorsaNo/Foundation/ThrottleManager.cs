using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MFA.WebControls.Interfaces;
using NorsaNo.Environment;

namespace NorsaNo.Foundation
{
    /// <summary>
    /// Throttles password attempts per user: with throttling on (setting ThrottleEnabled), a user
    /// who failed ThrottleCount times within the last ThrottleInterval minutes is refused until
    /// the oldest of those failures leaves the window or the attempts are cleared.
    /// </summary>
    public static class ThrottleManager
    {
        private static readonly object _lock = new object();

        public static bool AllowAttempt(IContextUser user)
        {
            if (!ApplianceEnvironment.ThrottleEnabled)
                return true;
            lock (_lock)
                return RecentFailures(user).Count < ApplianceEnvironment.ThrottleCount;
        }

        public static void AddFailedAttempt(IContextUser user)
        {
            if (!ApplianceEnvironment.ThrottleEnabled)
                return;
            lock (_lock)
            {
                var failures = RecentFailures(user);
                failures.Add(DateTime.UtcNow);
                HttpRuntime.Cache.Insert(Key(user), failures, null, DateTime.UtcNow.AddMinutes(ApplianceEnvironment.ThrottleInterval), System.Web.Caching.Cache.NoSlidingExpiration);
            }
        }

        public static void ClearAttempts(IContextUser user)
        {
            HttpRuntime.Cache.Remove(Key(user));
        }

        private static List<DateTime> RecentFailures(IContextUser user)
        {
            var window = DateTime.UtcNow.AddMinutes(-ApplianceEnvironment.ThrottleInterval);
            var failures = HttpRuntime.Cache[Key(user)] as List<DateTime> ?? new List<DateTime>();
            return failures.Where(f => f > window).ToList();
        }

        private static string Key(IContextUser user)
        {
            return "Throttle_" + (user.UserID ?? "").ToLowerInvariant();
        }
    }
}

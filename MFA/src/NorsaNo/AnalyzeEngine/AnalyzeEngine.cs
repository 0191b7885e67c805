using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MFA.Utilities;
using MFA.WebControls.Interfaces;
using NorsaNo.AnalyzeEngine.State;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.AnalyzeEngine
{
    /// <summary>
    /// The risk analysis of a sign-in (setting AnalyzeEngineEnabled). It looks at the client
    /// address: one in AnalyzeEngineHardStopIPs is stopped, one in AnalyzeEngineRedirectIPs is
    /// sent to AnalyzeEngineRedirectUrl, any other goes on to the second factor. The address
    /// lists are separated by ";"; an entry ending in "*" matches every address it begins.
    /// </summary>
    public static class AnalyzeEngine
    {
        public static bool Enabled
        {
            get { return Tools.ReadBooleanAppSettings("AnalyzeEngineEnabled", false); }
        }

        /// <summary>
        /// The state an analysis starts in; none while the engine is off.
        /// </summary>
        public static object StartState
        {
            get { return Enabled ? new TwoFactorState() : null; }
        }

        /// <summary>
        /// Analyses a sign-in of the user (or of nobody yet) from the address in the parameters
        /// ("ip_address") or of the current request.
        /// </summary>
        public static IAEState Analyze(IContextUser user, Dictionary<string, object> parameters, IAEState current)
        {
            object address = null;
            if (parameters == null || !parameters.TryGetValue("ip_address", out address))
                address = HttpContext.Current != null ? Tools.GetClientHostAddress() : null;
            var ip = address as string ?? "";

            if (Listed(ip, "AnalyzeEngineHardStopIPs"))
                return new HardStopState();
            if (Listed(ip, "AnalyzeEngineRedirectIPs"))
                return new RedirectState(Tools.ReadAppSettings("AnalyzeEngineRedirectUrl", ""));
            return current ?? new TwoFactorState();
        }

        private static bool Listed(string ip, string setting)
        {
            return Tools.ReadAppSettings(setting, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Trim())
                .Any(entry => entry.EndsWith("*") ? ip.StartsWith(entry.TrimEnd('*')) : ip == entry);
        }
    }
}

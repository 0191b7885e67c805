using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using MFA.Utilities;
using MFA.WebControls.Interfaces;
using Newtonsoft.Json;
using NorsaNo.Foundation.Interface;

namespace Net.NorsaNo.Transaction
{
    /// <summary>
    /// The authentication transactions of the appliance. The values of the request's transaction
    /// (its user and what UpdateAuthTransaction adds) are collected with the request; each
    /// transaction is appended as one JSON line to the file the setting "TransactionLogFile" names
    /// (relative paths from the application's folder).
    /// </summary>
    public static class TransactionManager
    {
        private static readonly object _lock = new object();

        public static void LogAuthTransaction(IApplianceInformation info, IContextUser user, bool success, string msg, string eventString)
        {
            LogAuthTransaction(info, user.UserID, success, msg, eventString);
        }

        public static void LogAuthTransaction(IApplianceInformation info, string user, bool success, string msg, string eventString)
        {
            var record = new Dictionary<string, object>(Current())
            {
                ["Time"] = DateTime.UtcNow.ToString("o"),
                ["Appliance"] = info.ApplianceName,
                ["Company"] = info.CompanyName,
                ["UserID"] = user,
                ["Success"] = success,
                ["Message"] = msg,
                ["Event"] = eventString
            };
            var file = Tools.ReadAppSettings("TransactionLogFile", "");
            if (string.IsNullOrEmpty(file))
                return;
            file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            lock (_lock)
                File.AppendAllText(file, JsonConvert.SerializeObject(record) + System.Environment.NewLine);
        }

        /// <summary>
        /// Adds or replaces a value of the request's transaction.
        /// </summary>
        public static void UpdateAuthTransaction(string key, string value)
        {
            Current()[key] = value;
        }

        public static void UpdateAuthTransactionUserId(string userId)
        {
            Current()["UserID"] = userId;
        }

        /// <summary>
        /// The current licence key from the licence server; empty when it issues none.
        /// </summary>
        public static string GetLicenseToggle()
        {
            return LicenseServer.LicenseService.RequestLicenseKey(MFC.NorsaNo.License.CompanyClass.GetResource("ApplianceGUID")) ?? "";
        }

        private static Dictionary<string, object> Current()
        {
            if (HttpContext.Current == null)
                return new Dictionary<string, object>();
            var transaction = HttpContext.Current.Items["AuthTransaction"] as Dictionary<string, object>;
            if (transaction == null)
                HttpContext.Current.Items["AuthTransaction"] = transaction = new Dictionary<string, object>();
            return transaction;
        }
    }
}

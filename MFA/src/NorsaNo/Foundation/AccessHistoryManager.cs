/*
 * Reads and writes a user's access records in the ASP.NET profile property AccessHistory.
 * GetAccessHistories returns them sorted oldest first; callers append and pass the list to
 * SetAccessHistories, which trims and stores it, so the last entry is the newest. Entries are
 * stored as byte arrays or JSON strings, chosen by a profile provider attribute, and reading
 * accepts both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MFA.Utilities;
using Newtonsoft.Json;
using NorsaNo.Environment;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.Foundation
{
    public class AccessHistoryManager
    {
        public static IAccessHistory CreateAccessHistory(String userAgent, String ip, String authState)
        {
            return new AccessHistory(userAgent, ip, authState);
        }

        public static List<IAccessHistory> GetAccessHistories(String userId)
        {
            var accessHistories = new List<IAccessHistory>();

            // Reads the current request's profile; a value that is not an object array yields an
            // empty list.
            var rawProfile = HttpContext.Current.Profile.GetPropertyValue("AccessHistory");
            if (rawProfile is Object[])
            {
                var accessHistoryProfile = (Object[])rawProfile;
                for (int i = 0; i < accessHistoryProfile.Length; i++)
                {
                    try
                    {
                        // Byte arrays are rebuilt with ByteArrayHelper, anything else is treated
                        // as a JSON string; an entry that fails either way, including a null one,
                        // is skipped by the catch.
                        IAccessHistory accessHistory = null;
						//if accesshistory string is byte[]

						if (accessHistoryProfile[i].GetType().Name.ToLower() == "byte[]")
                            accessHistory = (IAccessHistory)ByteArrayHelper.ByteArrayToObject((Byte[])accessHistoryProfile[i]);
                        else
                            accessHistory = JsonConvert.DeserializeObject<AccessHistory>((String)accessHistoryProfile[i]);
						
                        accessHistories.Add(accessHistory);
                    }
                    catch(Exception)
                    {
                        //ignore
                    }
                }
            }

            // Sorted ascending by Timestamp, so the newest record is last.
            return (from history in accessHistories orderby history.Timestamp select history).ToList<IAccessHistory>();
        }

        public static void ClearAccessHistories(bool callSave = true)
        {
            // Stores an empty array rather than null; with callSave false the caller must save the
            // profile later.
            HttpContext.Current.Profile.SetPropertyValue("AccessHistory", new Object[0]);
            if (callSave)
                HttpContext.Current.Profile.Save();
        }

        public static void AddAccessHistory(List<IAccessHistory> accessHistories, IAccessHistory accessHistory)
        {
            if (accessHistory != null)
                accessHistories.Add(accessHistory);
        }

        /// <summary>
        /// Saves the Access history profile information.
        /// </summary>
        /// <remarks>
        /// This method should be called at least once every session so that HttpContext.Current.Profile.Save() is called and the profile is saved for the site.
        /// </remarks>
        public static void SetAccessHistories(List<IAccessHistory> accessHistories, bool callSave = true)
        {
            Object[] accessHistoryProfile = null;
            // AccessHistoryMaxCount of 0 stores nothing, a negative value keeps every record, and
            // a positive value keeps only the newest ones.
            if (accessHistories.Count > 0 && ApplianceEnvironment.Workflow.AccessHistoryMaxCount != 0)
            {
                if (ApplianceEnvironment.Workflow.AccessHistoryMaxCount > 0 && accessHistories.Count > ApplianceEnvironment.Workflow.AccessHistoryMaxCount)
                {
                    // Keeps the newest MaxCount items: 12 records with a maximum of 10 gives
                    // Skip(2). Only the local list is trimmed, not the caller's.
                    accessHistories = (from history in accessHistories select history).Skip<IAccessHistory>(accessHistories.Count - ApplianceEnvironment.Workflow.AccessHistoryMaxCount).ToList<IAccessHistory>();
                }

                // Attribute value 99 selects JSON text storage; any other value stores binary via
                // ByteArrayHelper.
                if (Tools.GetProfileProviderAttribute("AccessHistoryEncrypt", "", "").Equals("99"))
                {
                    accessHistoryProfile = (from history in accessHistories select (Object)JsonConvert.SerializeObject(history)).ToArray<Object>();
                }
                else
                {
                    accessHistoryProfile = (from history in accessHistories select (Object)ByteArrayHelper.ObjectToByteArray(history)).ToArray<Object>();
                }
            }
            else
            {
                accessHistoryProfile = new Object[0];
            }

            

            HttpContext.Current.Profile.SetPropertyValue("AccessHistory", accessHistoryProfile);
            if (callSave)
                HttpContext.Current.Profile.Save();
        }
    }
}

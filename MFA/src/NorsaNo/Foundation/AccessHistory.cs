/*
 * Records one access to the site: the browser user agent, client IP, authentication state name and
 * a UTC timestamp set when the record is created.
 */
using System;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.Foundation
{
    [Serializable]
    internal class AccessHistory : IAccessHistory
    {
        public AccessHistory()
        {
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so Timestamp is set to the creation time in
        /// UTC.
        /// </summary>
        public AccessHistory(String userAgent, String ip, String authState)
            : this()
        {
            UserAgent = userAgent;
            IP = ip;
            AuthState = authState;
        }

        #region IAccessHistory Members

        public String UserAgent
        {
            get;
            set;
        }

        public String IP
        {
            get;
            set;
        }

        public DateTime Timestamp
        {
            get;
            set;
        }

        public String AuthState
        {
            get;
            set;
        }

        #endregion
    }
}

/*
 * Describes a mobile device tied to a session, with its ID, name and a comment; all four values
 * are set together by the constructor and can be changed later.
 */
using System;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.Foundation
{
    [Serializable]
    public class MobileDevice : IMobileDevice
    {
        public string SessionID { get; set; }
        public string DeviceID { get; set; }
        public string DeviceName { get; set; }
        public string DeviceComment { get; set; }

        public MobileDevice(string sessionId, string deviceId, string deviceName, string deviceComment)
        {
            SessionID = sessionId;
            DeviceID = deviceId;
            DeviceName = deviceName;
            DeviceComment = deviceComment;
        }
    }
}

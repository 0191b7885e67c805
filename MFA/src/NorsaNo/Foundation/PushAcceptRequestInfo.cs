/*
 * Carries the data for a push accept request: the target token device, the text shown to the user,
 * and the requester's company, application and end-user IP.
 */
using System;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.Foundation
{
    public class PushAcceptRequestInfo : SecondFactorRequestInfo, IPushAcceptRequestInfo
    {
        public IPushNotificationToken TokenDevice { get; set; }
        public String CompanyName { get; set; }
        public String ApplicationDescription { get; set; }
        public String EndUserIP { get; set; }
        public String Title { get; set; }
        public String Message { get; set; }
        public DateTime CreatedTime { get; set; }
    }
}

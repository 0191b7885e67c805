// Stand-in for the push-notification service and the user's device that receives the
// notifications, neither of which can be had here. Notifications sent to a user are kept in
// memory, per user, as the device would show them. The device is this handler (web.config maps it
// to PushDevice.axd): GET ?user=<id> answers the user's notifications as JSON, oldest first; GET or
// POST ?request=<id>&reply=accept|deny answers a pending accept/deny request as the user would on
// the device, and the appliance then reads the reply (AcceptDenyRequestStatusManager).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using NorsaNo.Foundation.Enumeration;
using NorsaNo.TwoFactor;

namespace PushService
{
    public class PushNotification
    {
        public DateTime Time { get; set; }
        public string Text { get; set; }
        public string RequestId { get; set; }
    }

    public class PushNotificationService : IHttpHandler
    {
        private static readonly ConcurrentDictionary<string, List<PushNotification>> _devices =
            new ConcurrentDictionary<string, List<PushNotification>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sends a notification to the user's device.
        /// </summary>
        public static void Send(string userId, string text)
        {
            Notify(userId, new PushNotification { Time = DateTime.UtcNow, Text = text });
        }

        /// <summary>
        /// Asks the user on the device to accept or deny a sign-in request.
        /// </summary>
        public static void RequestAcceptDeny(string userId, Guid requestId, string text)
        {
            Notify(userId, new PushNotification { Time = DateTime.UtcNow, Text = text, RequestId = requestId.ToString() });
        }

        private static void Notify(string userId, PushNotification notification)
        {
            var device = _devices.GetOrAdd(userId, id => new List<PushNotification>());
            lock (device)
                device.Add(notification);
        }

        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var requestId = context.Request["request"];
            context.Response.ContentType = "application/json";
            if (requestId != null)
            {
                var reply = context.Request["reply"] == "accept" ? AcceptRequestRequstStatus.Accepted : AcceptRequestRequstStatus.Declined;
                var answered = AcceptDenyRequestStatusManager.Instance.SetAcceptDenyRequestStatus(requestId, reply, reply == AcceptRequestRequstStatus.Accepted ? "Accepted on the device." : "Denied on the device.");
                context.Response.StatusCode = answered ? 200 : 404;
                context.Response.Write(JsonConvert.SerializeObject(new { request = requestId, status = reply.ToString(), answered }));
                return;
            }
            List<PushNotification> device;
            var notifications = _devices.TryGetValue(context.Request["user"] ?? "", out device) ? device : new List<PushNotification>();
            lock (notifications)
                context.Response.Write(JsonConvert.SerializeObject(notifications.ToList()));
        }
    }
}

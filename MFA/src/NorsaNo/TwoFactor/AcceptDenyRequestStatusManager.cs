using System;
using System.Collections.Concurrent;
using NorsaNo.Foundation.Enumeration;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.TwoFactor
{
    /// <summary>
    /// A user's reply to a push accept/deny request.
    /// </summary>
    [Serializable]
    public class AcceptDenyRequestStatus
    {
        public AcceptRequestRequstStatus Status { get; set; }
        public string ReplyMessage { get; set; }
    }

    /// <summary>
    /// The pending push accept/deny requests of the application and the replies the devices sent
    /// for them.
    /// </summary>
    public class AcceptDenyRequestStatusManager
    {
        private static readonly AcceptDenyRequestStatusManager _instance = new AcceptDenyRequestStatusManager();
        private readonly ConcurrentDictionary<string, ISecondFactorRequestInfo> _requests = new ConcurrentDictionary<string, ISecondFactorRequestInfo>();
        private readonly ConcurrentDictionary<string, AcceptDenyRequestStatus> _replies = new ConcurrentDictionary<string, AcceptDenyRequestStatus>();

        public static AcceptDenyRequestStatusManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Registers the pending request of a sign-in session (its UniqueID).
        /// </summary>
        public void SetRequestId(string sessionUniqueId, ISecondFactorRequestInfo info)
        {
            _requests[sessionUniqueId] = info;
        }

        /// <summary>
        /// Records the reply a device sent for a request; false when no such request is pending.
        /// </summary>
        public bool SetAcceptDenyRequestStatus(string requestId, AcceptRequestRequstStatus status, string replyMessage)
        {
            foreach (var request in _requests)
            {
                if (request.Value.Id.ToString() == requestId)
                {
                    _replies[requestId] = new AcceptDenyRequestStatus { Status = status, ReplyMessage = replyMessage };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The reply to a request, or null while there is none; remove forgets the request once
        /// its reply is read.
        /// </summary>
        public AcceptDenyRequestStatus GetAcceptDenyRequestStatus(string requestId, bool remove)
        {
            AcceptDenyRequestStatus reply;
            if (!_replies.TryGetValue(requestId, out reply))
                return null;
            if (remove)
            {
                _replies.TryRemove(requestId, out reply);
                foreach (var request in _requests)
                {
                    ISecondFactorRequestInfo removed;
                    if (request.Value.Id.ToString() == requestId)
                        _requests.TryRemove(request.Key, out removed);
                }
            }
            return reply;
        }
    }
}

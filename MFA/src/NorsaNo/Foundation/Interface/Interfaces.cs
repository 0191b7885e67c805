using System;
using System.Collections.Generic;

namespace NorsaNo.Foundation.Interface
{
    public interface IAccessHistory
    {
        string UserAgent { get; set; }
        string IP { get; set; }
        DateTime Timestamp { get; set; }
        string AuthState { get; set; }
    }

    public interface IApplianceInformation
    {
        Guid CompanyGUID { get; set; }
        string CompanyName { get; set; }
        Guid ApplianceGUID { get; set; }
        string ApplianceName { get; set; }
        string ApplianceMachineName { get; set; }
    }

    public interface IMobileDevice
    {
    }

    public interface ISecondFactorRequestInfo
    {
        Guid Id { get; set; }
        Enumeration.AcceptRequestRequstStatus Status { get; set; }
        string ReplyMessage { get; set; }
    }

    public interface IPushAcceptRequestInfo : ISecondFactorRequestInfo
    {
    }

    /// <summary>
    /// A device registered for push notifications.
    /// </summary>
    public interface IPushNotificationToken
    {
    }

    /// <summary>
    /// An OATH (TOTP) token: the user and the secret seed.
    /// </summary>
    public interface IOATHToken
    {
        string UserID { get; }
        string OATH { get; }
    }

    /// <summary>
    /// A device fingerprint: what the browser reported, from where, and when it was seen.
    /// </summary>
    public interface IFingerprint
    {
        string ID { get; }
        string HostAddress { get; }
        FingerprintHeaders Headers { get; }
        Stack<FingerprintHistoryItem> History { get; }
    }

    [Serializable]
    public class FingerprintHeaders
    {
        public string UserAgent { get; set; }
    }

    [Serializable]
    public class FingerprintHistoryItem
    {
        public DateTime TimeStamp { get; set; }
    }

    public interface IFPComparisonResults
    {
        float Score { get; }
        float MatchScore { get; set; }
        float UpdateScore { get; set; }
    }

    /// <summary>
    /// A behavioural-biometrics profile and its scores.
    /// </summary>
    public interface IBehaveBio
    {
    }

    public interface IBehaveBioResults
    {
    }

    /// <summary>
    /// A state of the analyze engine; final states carry the decision.
    /// </summary>
    public interface IAEState
    {
        bool IsFinal { get; }
        Enumeration.ContextUserFinalState State { get; }
        string Value { get; }
        string Type { get; }
    }
}

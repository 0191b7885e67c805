/*
 * Results of the risk analysis. Each state tells whether the sign-in ends with it (IsFinal), which
 * final state it maps to, and an optional value. HardStopState and RedirectState end the sign-in,
 * and TwoFactorState lets it go on.
 */
using System;
using NorsaNo.Foundation.Enumeration;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.AnalyzeEngine.State
{
    [Serializable]
    public abstract class AEState : IAEState
    {
        public abstract bool IsFinal { get; }

        public abstract ContextUserFinalState State { get; }

        /// <summary>
        /// Empty unless a state overrides it, and of the states here only RedirectState does,
        /// returning its address.
        /// </summary>
        public virtual string Value { get { return ""; } }

        /// <summary>
        /// The concrete class's full name, such as NorsaNo.AnalyzeEngine.State.HardStopState.
        /// </summary>
        public string Type { get { return GetType().FullName; } }
    }

    /// <summary>
    /// The sign-in is stopped.
    /// </summary>
    [Serializable]
    public class HardStopState : AEState
    {
        public override bool IsFinal { get { return true; } }

        public override ContextUserFinalState State { get { return ContextUserFinalState.Hardstopping; } }
    }

    /// <summary>
    /// The browser is sent elsewhere (Value is the address).
    /// </summary>
    [Serializable]
    public class RedirectState : AEState
    {
        private readonly string _url;

        public RedirectState(string url)
        {
            // Kept as given. AnalyzeEngine passes the AnalyzeEngineRedirectUrl setting, which is
            // empty when unset.
            _url = url;
        }

        public override bool IsFinal { get { return true; } }

        public override ContextUserFinalState State { get { return ContextUserFinalState.Redirecting; } }

        public override string Value { get { return _url; } }
    }

    /// <summary>
    /// No decision: the sign-in goes on with its second factor.
    /// </summary>
    [Serializable]
    public class TwoFactorState : AEState
    {
        public override bool IsFinal { get { return false; } }

        public override ContextUserFinalState State { get { return ContextUserFinalState.None; } }
    }
}

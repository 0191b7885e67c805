namespace MFA.WebControls.FoundationClasses
{
    using System;
    using MFA.Utilities;

    /// <summary>
    /// State with no behaviour of its own beyond its state id and name.
    /// </summary>
    [Serializable]
    public class Browser_Not_Registered : State
    {
        /// <summary>
        /// Initializes a new instance of the Browser_Not_Registered class.
        /// </summary>
        public Browser_Not_Registered()
            : base(MFAEnums.UserState.BROWSER_NOT_REGISTERED)
        {
            _stateName = "Browser_Not_Registered";
        }
    }
}

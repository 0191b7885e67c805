namespace MFA.WebControls.FoundationClasses
{
    /// <summary>
    /// Marks the states reached by a wrong user entry.
    /// </summary>
    public interface IIncorrectUserStatus
    {
    }

    /// <summary>
    /// Marks the states reached by a wrong password.
    /// </summary>
    public interface IIncorrectUserPassword
    {
    }

    /// <summary>
    /// Marks the states reached by a wrong second factor (PIN, answers, one-time code).
    /// </summary>
    public interface IIncorrectBrowserRegistrationMethod
    {
    }
}

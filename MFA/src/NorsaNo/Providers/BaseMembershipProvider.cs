using System;
using System.Web.Security;

namespace NorsaNo.Providers
{
    /// <summary>
    /// The base of the appliance's directory membership providers: besides the ASP.NET
    /// membership, it locks accounts, sets their expiry and adds users to groups. The membership
    /// user's Comment carries the account state (INVALID_GROUP, ACCOUNTDISABLE, LOCKOUT,
    /// PASSWORD_EXPIRED, PASSWORD_NEVER_EXPIRES).
    /// </summary>
    public abstract class BaseMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// Locks the account; true when it was locked.
        /// </summary>
        public abstract bool LockUser(string userId);

        /// <summary>
        /// Sets the date the account expires; true when it was set.
        /// </summary>
        public abstract bool AccountExpires(string userId, DateTime expiration);

        /// <summary>
        /// Adds the user to a group of the directory; true when added.
        /// </summary>
        public abstract bool AddUserToGroup(string userId, string groupName);
    }
}

// Stand-in for the appliance's directory membership provider (AD/LDAP in the product): the
// accounts of the users file (UsersFile.cs). The account state the sign-in switches on is given in
// the membership user's Comment: ACCOUNTDISABLE (disabled, or past accountExpires), LOCKOUT,
// PASSWORD_EXPIRED, INVALID_GROUP (not in the group the provider's requiredGroup attribute
// names), PASSWORD_NEVER_EXPIRES. Members the appliance does not call are not supported.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Security;
using System.Xml.Linq;
using NorsaNo.Providers;

namespace DirectoryStub
{
    public class DirectoryMembershipProvider : BaseMembershipProvider
    {
        private UsersFile _users;
        private string _requiredGroup;
        private int _minRequiredPasswordLength;

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);
            _users = new UsersFile(config["usersFile"] ?? "App_Data/users.xml");
            _requiredGroup = config["requiredGroup"] ?? "";
            _minRequiredPasswordLength = int.Parse(config["minRequiredPasswordLength"] ?? "6");
        }

        public override string ApplicationName { get; set; }

        public override int MinRequiredPasswordLength { get { return _minRequiredPasswordLength; } }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            return _users.Use(username, user => user == null ? null : ToMembershipUser(user));
        }

        public override bool ValidateUser(string username, string password)
        {
            return _users.Use(username, user => user != null && Comment(user) != "ACCOUNTDISABLE" && Comment(user) != "LOCKOUT"
                && UsersFile.Verify(password, (string)user.Attribute("passwordHash")));
        }

        /// <summary>
        /// False when the old password is wrong; an ApplicationException "InvalidNewPassword" when
        /// the new one is shorter than minRequiredPasswordLength.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            if (newPassword == null || newPassword.Length < _minRequiredPasswordLength)
                throw new ApplicationException("InvalidNewPassword");
            var changed = false;
            _users.Use(username, user => 0, user =>
            {
                if (!UsersFile.Verify(oldPassword, (string)user.Attribute("passwordHash")))
                    return false;
                SetPassword(user, newPassword);
                return changed = true;
            });
            return changed;
        }

        /// <summary>
        /// Sets the password given as the answer (the appliance resets passwords this way);
        /// "True" when it was set, "False" when the user is unknown or the password too short.
        /// </summary>
        public override string ResetPassword(string username, string answer)
        {
            var reset = false;
            _users.Use(username, user => 0, user =>
            {
                if (answer == null || answer.Length < _minRequiredPasswordLength)
                    return false;
                SetPassword(user, answer);
                return reset = true;
            });
            return reset.ToString();
        }

        public override bool UnlockUser(string userName)
        {
            return _users.Use(userName, user => user != null, user => { user.SetAttributeValue("locked", "false"); return true; });
        }

        public override bool LockUser(string userId)
        {
            return _users.Use(userId, user => user != null, user => { user.SetAttributeValue("locked", "true"); return true; });
        }

        public override bool AccountExpires(string userId, DateTime expiration)
        {
            return _users.Use(userId, user => user != null, user => { user.SetAttributeValue("accountExpires", expiration.ToUniversalTime().ToString("o")); return true; });
        }

        public override bool AddUserToGroup(string userId, string groupName)
        {
            return _users.Use(userId, user => user != null, user =>
            {
                var groups = (UsersFile.Property(user, "GroupList") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (!groups.Contains(groupName, StringComparer.OrdinalIgnoreCase))
                    groups.Add(groupName);
                UsersFile.SetProperty(user, "GroupList", string.Join(";", groups), false);
                return true;
            });
        }

        private static void SetPassword(XElement user, string password)
        {
            user.SetAttributeValue("passwordHash", UsersFile.Hash(password));
            user.SetAttributeValue("lastPasswordChanged", DateTime.UtcNow.ToString("o"));
            user.SetAttributeValue("passwordExpired", "false");
        }

        private static bool Flag(XElement user, string name)
        {
            return string.Equals((string)user.Attribute(name), "true", StringComparison.OrdinalIgnoreCase);
        }

        private string Comment(XElement user)
        {
            var expires = (string)user.Attribute("accountExpires");
            if (Flag(user, "disabled") || (!string.IsNullOrEmpty(expires) && DateTime.Parse(expires).ToUniversalTime() < DateTime.UtcNow))
                return "ACCOUNTDISABLE";
            if (Flag(user, "locked"))
                return "LOCKOUT";
            if (Flag(user, "passwordExpired"))
                return "PASSWORD_EXPIRED";
            if (_requiredGroup.Length > 0 && !Regex.Split(UsersFile.Property(user, "GroupList") ?? "", @"\s*[;,]\s*").Contains(_requiredGroup, StringComparer.OrdinalIgnoreCase))
                return "INVALID_GROUP";
            return Flag(user, "passwordNeverExpires") ? "PASSWORD_NEVER_EXPIRES" : null;
        }

        private MembershipUser ToMembershipUser(XElement user)
        {
            var changed = (string)user.Attribute("lastPasswordChanged");
            var lastPasswordChanged = string.IsNullOrEmpty(changed) ? DateTime.Now : DateTime.Parse(changed).ToLocalTime();
            var comment = Comment(user);
            return new MembershipUser(Name, (string)user.Attribute("name"), (string)user.Attribute("name"), (string)user.Attribute("email"), null, comment,
                comment != "ACCOUNTDISABLE", comment == "LOCKOUT", lastPasswordChanged, DateTime.Now, DateTime.Now, lastPasswordChanged, DateTime.MinValue);
        }

        #region Not used by the appliance

        public override bool EnablePasswordReset { get { return true; } }
        public override bool EnablePasswordRetrieval { get { return false; } }
        public override int MaxInvalidPasswordAttempts { get { return 0; } }
        public override int MinRequiredNonAlphanumericCharacters { get { return 0; } }
        public override int PasswordAttemptWindow { get { return 0; } }
        public override MembershipPasswordFormat PasswordFormat { get { return MembershipPasswordFormat.Hashed; } }
        public override string PasswordStrengthRegularExpression { get { return ""; } }
        public override bool RequiresQuestionAndAnswer { get { return false; } }
        public override bool RequiresUniqueEmail { get { return false; } }
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) { throw new NotSupportedException(); }
        public override bool DeleteUser(string username, bool deleteAllRelatedData) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
        public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) { throw new NotSupportedException(); }
        public override string GetUserNameByEmail(string email) { throw new NotSupportedException(); }
        public override void UpdateUser(MembershipUser user) { throw new NotSupportedException(); }

        #endregion
    }
}

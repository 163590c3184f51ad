// Stand-in for the host platform's membership provider (DotNetNuke): an ASP.NET membership
// provider on the host stand-in's user store, set in the config file (system.web/membership).
using System;
using System.Web.Security;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Security.Membership
{
    public class HostMembershipProvider : MembershipProvider
    {
        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            return UserController.DeleteUser(username, deleteAllRelatedData);
        }

        public override string ApplicationName { get; set; }

        /// <summary>
        /// Every member from here down throws NotSupportedException in this stub, while a working
        /// ASP.NET membership provider answers these settings and carries out these calls.
        /// </summary>
        public override bool EnablePasswordReset => throw new NotSupportedException();

        public override bool EnablePasswordRetrieval => throw new NotSupportedException();

        public override int MaxInvalidPasswordAttempts => throw new NotSupportedException();

        public override int MinRequiredNonAlphanumericCharacters => throw new NotSupportedException();

        public override int MinRequiredPasswordLength => throw new NotSupportedException();

        public override int PasswordAttemptWindow => throw new NotSupportedException();

        public override MembershipPasswordFormat PasswordFormat => throw new NotSupportedException();

        public override string PasswordStrengthRegularExpression => throw new NotSupportedException();

        public override bool RequiresQuestionAndAnswer => throw new NotSupportedException();

        public override bool RequiresUniqueEmail => throw new NotSupportedException();

        public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new NotSupportedException();

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new NotSupportedException();

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new NotSupportedException();

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();

        public override int GetNumberOfUsersOnline() => throw new NotSupportedException();

        public override string GetPassword(string username, string answer) => throw new NotSupportedException();

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => throw new NotSupportedException();

        public override MembershipUser GetUser(string username, bool userIsOnline) => throw new NotSupportedException();

        public override string GetUserNameByEmail(string email) => throw new NotSupportedException();

        public override string ResetPassword(string username, string answer) => throw new NotSupportedException();

        public override bool UnlockUser(string userName) => throw new NotSupportedException();

        public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();

        public override bool ValidateUser(string username, string password) => throw new NotSupportedException();
    }
}

// Stand-in for the host platform's user (DotNetNuke): a plain in-memory record.
using System;
using System.Linq;

namespace DotNetNuke.Entities.Users
{
    public class UserInfo
    {
        public int UserID { get; set; } = -1;

        public int PortalID { get; set; }

        public string Username { get; set; }

        public string DisplayName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        public bool IsSuperUser { get; set; }

        public bool IsDeleted { get; set; }

        public string LastIPAddress { get; set; }

        public Guid PasswordResetToken { get; set; }

        public UserMembership Membership { get; set; } = new UserMembership();

        public UserProfile Profile { get; set; } = new UserProfile();

        public string[] Roles { get; set; } = new string[0];

        /// <summary>
        /// Unlike DotNetNuke, a superuser is in a role here only if that role is listed.
        /// </summary>
        public bool IsInRole(string role)
        {
            return Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
        }

        internal UserInfo Clone()
        {
            var clone = (UserInfo)MemberwiseClone();
            clone.Membership = Membership.Clone();
            clone.Profile = new UserProfile { ProfileProperties = Profile.ProfileProperties.Select(p => p.Clone()).ToList() };
            return clone;
        }
    }

    public class UserMembership
    {
        public bool Approved { get; set; }

        public string Password { get; set; }

        public bool LockedOut { get; set; }

        public DateTime LastLoginDate { get; set; }

        internal UserMembership Clone()
        {
            return (UserMembership)MemberwiseClone();
        }
    }
}

// Stand-in for the host platform's roles (DotNetNuke): plain in-memory records.
using System;

namespace DotNetNuke.Security.Roles
{
    public enum RoleStatus
    {
        Pending = -1,
        Disabled = 0,
        Approved = 1
    }

    public class RoleInfo
    {
        public int RoleID { get; set; } = -1;

        public int PortalID { get; set; }

        public string RoleName { get; set; }

        public string Description { get; set; }

        public int RoleGroupID { get; set; } = -1;

        public RoleStatus Status { get; set; }

        public bool IsPublic { get; set; }

        public bool AutoAssignment { get; set; }

        public string BillingFrequency { get; set; }

        public string TrialFrequency { get; set; }

        internal RoleInfo Clone()
        {
            return (RoleInfo)MemberwiseClone();
        }
    }

    public class RoleGroupInfo
    {
        public int RoleGroupID { get; set; } = -1;

        public int PortalID { get; set; }

        public string RoleGroupName { get; set; }
    }

    /// <summary>
    /// A user's membership of a role; a null date means no start or no expiry. Only approved
    /// memberships count for UserInfo.IsInRole.
    /// </summary>
    public class UserRoleInfo
    {
        public int UserID { get; set; }

        public int RoleID { get; set; }

        public string RoleName { get; set; }

        public RoleStatus Status { get; set; }

        public DateTime EffectiveDate { get; set; }

        public DateTime ExpiryDate { get; set; }
    }
}

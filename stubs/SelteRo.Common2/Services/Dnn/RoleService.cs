// Stand-in for the shared services library's role service (SelteRo.Common2), on the host
// stand-in's role store.
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Roles;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IRoleService
    {
        IList<RoleInfo> RolesFromList(string roles, int portalId);

        RoleInfo GetRoleById(int portalId, int roleId);

        RoleInfo GetRoleByName(int portalId, string roleName);

        IList<RoleGroupInfo> GetRoleGroups(int portalId);

        int AddRole(RoleInfo role, bool addToExistingUsers);

        void UpdateRole(RoleInfo role, bool addToExistingUsers);

        void DeleteRole(RoleInfo role);

        void AddUserRole(int portalId, int userId, int roleId, RoleStatus status, bool isOwner, DateTime effectiveDate, DateTime expiryDate);

        UserRoleInfo GetUserRole(int portalId, int userId, int roleId);

        void DeleteUserRole(UserInfo user, RoleInfo role, PortalSettings portalSettings, bool notifyUser);
    }

    public class RoleService : IRoleService
    {
        /// <summary>
        /// A comma separated list of role ids and names; blanks and unknown roles are skipped, and
        /// each role is returned once.
        /// </summary>
        public IList<RoleInfo> RolesFromList(string roles, int portalId)
        {
            return (roles ?? "").Split(',')
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .Select(item => int.TryParse(item, out var roleId) ? GetRoleById(portalId, roleId) : GetRoleByName(portalId, item))
                .Where(role => role != null)
                .GroupBy(role => role.RoleID)
                .Select(group => group.First())
                .ToList();
        }

        public RoleInfo GetRoleById(int portalId, int roleId)
        {
            return RoleController.GetRoles(portalId).FirstOrDefault(role => role.RoleID == roleId);
        }

        public RoleInfo GetRoleByName(int portalId, string roleName)
        {
            return RoleController.GetRoles(portalId).FirstOrDefault(role => string.Equals(role.RoleName, roleName, StringComparison.OrdinalIgnoreCase));
        }

        public IList<RoleGroupInfo> GetRoleGroups(int portalId)
        {
            return RoleController.GetRoleGroups(portalId);
        }

        public int AddRole(RoleInfo role, bool addToExistingUsers)
        {
            return RoleController.AddRole(role, addToExistingUsers);
        }

        public void UpdateRole(RoleInfo role, bool addToExistingUsers)
        {
            RoleController.UpdateRole(role, addToExistingUsers);
        }

        public void DeleteRole(RoleInfo role)
        {
            RoleController.DeleteRole(role);
        }

        public void AddUserRole(int portalId, int userId, int roleId, RoleStatus status, bool isOwner, DateTime effectiveDate, DateTime expiryDate)
        {
            RoleController.AddUserRole(portalId, userId, roleId, status, isOwner, effectiveDate, expiryDate);
        }

        public UserRoleInfo GetUserRole(int portalId, int userId, int roleId)
        {
            return RoleController.GetUserRole(portalId, userId, roleId);
        }

        public void DeleteUserRole(UserInfo user, RoleInfo role, PortalSettings portalSettings, bool notifyUser)
        {
            RoleController.DeleteUserRole(user, role, portalSettings, notifyUser);
        }
    }
}

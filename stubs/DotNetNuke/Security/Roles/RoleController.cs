// Stand-in for the host platform's role store (DotNetNuke): roles, role groups and the users' role
// memberships, kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Security.Roles
{
    public static class RoleController
    {
        private static readonly ConcurrentDictionary<int, RoleInfo> Roles = new ConcurrentDictionary<int, RoleInfo>();
        private static readonly ConcurrentDictionary<int, RoleGroupInfo> Groups = new ConcurrentDictionary<int, RoleGroupInfo>();
        private static readonly ConcurrentDictionary<Tuple<int, int>, UserRoleInfo> UserRoles = new ConcurrentDictionary<Tuple<int, int>, UserRoleInfo>();
        private static int lastRoleId;
        private static int lastGroupId;

        public static int AddRoleGroup(RoleGroupInfo group)
        {
            group.RoleGroupID = Interlocked.Increment(ref lastGroupId);
            Groups[group.RoleGroupID] = group;
            return group.RoleGroupID;
        }

        public static IList<RoleGroupInfo> GetRoleGroups(int portalId)
        {
            return Groups.Values.Where(g => g.PortalID == portalId).OrderBy(g => g.RoleGroupID).ToList();
        }

        public static IList<RoleInfo> GetRoles(int portalId)
        {
            return Roles.Values.Where(r => r.PortalID == portalId).OrderBy(r => r.RoleID).Select(r => r.Clone()).ToList();
        }

        /// <summary>
        /// With addToExistingUsers, every user of the portal gets the new role.
        /// </summary>
        public static int AddRole(RoleInfo role, bool addToExistingUsers)
        {
            role.RoleID = Interlocked.Increment(ref lastRoleId);
            UpdateRole(role, addToExistingUsers);
            return role.RoleID;
        }

        public static void UpdateRole(RoleInfo role, bool addToExistingUsers)
        {
            Roles[role.RoleID] = role.Clone();
            foreach (var userRole in UserRoles.Values.Where(ur => ur.RoleID == role.RoleID))
            {
                userRole.RoleName = role.RoleName;
                UserController.ClearCache(role.PortalID, userRole.UserID);
            }

            if (addToExistingUsers)
            {
                foreach (UserInfo user in UserController.GetUsers(role.PortalID))
                {
                    AddUserRole(role.PortalID, user.UserID, role.RoleID, RoleStatus.Approved, false, Null.NullDate, Null.NullDate);
                }
            }
        }

        public static void DeleteRole(RoleInfo role)
        {
            Roles.TryRemove(role.RoleID, out _);
            foreach (var userRole in UserRoles.Values.Where(ur => ur.RoleID == role.RoleID).ToList())
            {
                UserRoles.TryRemove(Tuple.Create(userRole.UserID, role.RoleID), out _);
                UserController.ClearCache(role.PortalID, userRole.UserID);
            }
        }

        /// <summary>
        /// Adds the membership, or replaces the one the user has.
        /// </summary>
        public static void AddUserRole(int portalId, int userId, int roleId, RoleStatus status, bool isOwner, DateTime effectiveDate, DateTime expiryDate)
        {
            if (Roles.TryGetValue(roleId, out var role) && role.PortalID == portalId)
            {
                UserRoles[Tuple.Create(userId, roleId)] = new UserRoleInfo
                {
                    UserID = userId,
                    RoleID = roleId,
                    RoleName = role.RoleName,
                    Status = status,
                    EffectiveDate = effectiveDate,
                    ExpiryDate = expiryDate
                };
                UserController.ClearCache(portalId, userId);
            }
        }

        public static UserRoleInfo GetUserRole(int portalId, int userId, int roleId)
        {
            return UserRoles.TryGetValue(Tuple.Create(userId, roleId), out var userRole) && Roles.TryGetValue(roleId, out var role) && role.PortalID == portalId ? userRole : null;
        }

        public static IList<UserRoleInfo> GetUserRoles(int userId)
        {
            return UserRoles.Values.Where(ur => ur.UserID == userId).OrderBy(ur => ur.RoleID).ToList();
        }

        /// <summary>
        /// notifyUser is ignored in this stub, while the platform sends the user a notification
        /// when it is true.
        /// </summary>
        public static bool DeleteUserRole(UserInfo user, RoleInfo role, PortalSettings portalSettings, bool notifyUser)
        {
            var deleted = UserRoles.TryRemove(Tuple.Create(user.UserID, role.RoleID), out _);
            UserController.ClearCache(portalSettings.PortalId, user.UserID);
            return deleted;
        }

        internal static void DeleteUserRoles(int userId)
        {
            foreach (var userRole in GetUserRoles(userId))
            {
                UserRoles.TryRemove(Tuple.Create(userId, userRole.RoleID), out _);
            }
        }
    }
}

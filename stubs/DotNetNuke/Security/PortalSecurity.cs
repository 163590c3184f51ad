// Stand-in for the host platform's role checks (DotNetNuke) on a list of role names separated by
// ";", where "!" marks a denied role and "All Users" stands for everyone.
using System;
using System.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Security
{
    public static class PortalSecurity
    {
        /// <summary>
        /// A superuser is in every role.
        /// </summary>
        public static bool IsInRoles(UserInfo user, PortalSettings settings, string roles)
        {
            return user.IsSuperUser || Split(roles).Any(role => !role.StartsWith("!") && Matches(user, role));
        }

        public static bool IsDenied(UserInfo user, PortalSettings settings, string roles)
        {
            return Split(roles).Any(role => role.StartsWith("!") && Matches(user, role.Substring(1)));
        }

        private static string[] Split(string roles)
        {
            return (roles ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool Matches(UserInfo user, string role)
        {
            return role == "All Users" || user.IsInRole(role);
        }
    }
}

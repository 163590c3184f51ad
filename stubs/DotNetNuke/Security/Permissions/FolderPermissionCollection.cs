// Stand-in for the host platform's folder permissions (DotNetNuke): which roles may, or may not,
// do what in a folder.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotNetNuke.Security.Permissions
{
    public class FolderPermissionInfo
    {
        /// <summary>
        /// Such as "READ" or "WRITE".
        /// </summary>
        public string PermissionKey { get; set; }

        public string RoleName { get; set; }

        public bool AllowAccess { get; set; } = true;
    }

    public class FolderPermissionCollection : List<FolderPermissionInfo>
    {
        /// <summary>
        /// The roles the permission names, separated by ";"; a denied role starts with "!".
        /// </summary>
        public string ToString(string permissionKey)
        {
            return string.Join(";", this.Where(p => string.Equals(p.PermissionKey, permissionKey, StringComparison.OrdinalIgnoreCase))
                .Select(p => (p.AllowAccess ? "" : "!") + p.RoleName));
        }
    }
}

/*
 * Removes a set of portal roles from the context's current user and from every user listed by id
 * in the context. Execute resolves the configured role names and role id once through the role
 * service. It then hands that same collection to RevokeRolesFromUser for each user, so every user
 * loses the same roles. A context without a portal is rejected before anything is looked up.
 */
using SelteRo.Common2;
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using Newtonsoft.Json;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using System.Collections.Generic;
using System.Linq;
using System;

using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.Log.EventLog;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Security.Roles;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;

namespace SelteRo.Common.Actions.User
{
	public class RevokeRole : InjectableFeatureLock, IActionImpl
	{
		public override Feature GetFeature(object actionInfo)
		{
			return FeatureFlags.Users;
		}

        [IoCService]
        protected IRoleService RoleService { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
		{
		}

		[ActionParameter(ApplyTokens = true)]
		public string RoleId { get; set; } = "";

		[ActionParameter(ApplyTokens = true)]
		public string RoleNames { get; set; } = "";

		public IActionResult Execute(ActionContext context)
		{
			if (context.Portal == null)
				throw new ArgumentException("There is no Portal set for current context.");


			// Names and id are joined into one comma list, e.g. RoleNames "Editors,Authors" and
			// RoleId "7" give "Editors,Authors,7", which the service matches against the context
			// portal's roles.
			var roles = RoleService.RolesFromList(RoleNames + "," + RoleId, context.Portal.PortalId);

			// When nothing matches, no user is touched.
			if (!roles.Any())
				return null;

            if (context.User != null && context.User.UserID > 0)
            {
                RevokeRolesFromUser(context, context.User, roles);
            }

			foreach (int id in context.Users)
			{
				var user = UserController.GetUserById(context.Portal.PortalId, id);
				if (user != null && user.UserID > 0)
                {
                    RevokeRolesFromUser(context, user, roles);
                }
			}

			return null;
        }

        private void RevokeRolesFromUser(ActionContext context, UserInfo user, IEnumerable<RoleInfo> roles)
        {
            foreach(var role in roles)
            {
                // Only roles the user currently holds, checked by role name, are deleted; the rest
                // are skipped.
                if (user.IsInRole(role.RoleName))
                {
                    RoleController.DeleteUserRole(user, role, context.Portal, false);
                }
            }
        }
    }
}

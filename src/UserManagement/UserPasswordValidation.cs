/*
 * Checks a username and password against the context portal and writes true or false to the named
 * output token. It stops early with false when the user does not exist, or when roles are selected
 * and the user belongs to none of them; otherwise the user service's validation result is stored.
 * Nothing runs when no output token is named, and the action is gated by the users licensing
 * feature.
 */
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Actions.UserManagement
{
    public class UserPasswordValidation : InjectableFeatureLock, IActionImpl
    {
        public override PlantAnApp.Licensing.Model.Feature GetFeature(object actionInfo)
        {
            return PlantAnApp.Licensing.FeatureFlags.Users;
        }
        [IoCService]
        protected IUserService userService { get; set; }
        [IoCService]
        protected IRoleService roleService { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string Username { get; set; }
        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string Password { get; set; }
        [ActionParameter]
        public Dictionary<string, object> Roles { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string OutputToken { get; set; }

        public IActionResult Execute(ActionContext context)
        {
            // Without an output token there is nowhere to put the result, so the check is skipped
            // entirely.
            if (OutputToken.IsNullOrWhitespace())
                return null;

            UserInfo user = userService.GetUserByName(context.PortalSettings.PortalId, Username);
            if (user == null)
            {
                context[OutputToken] = false;
                return null;
            }

            var roles = GetRoleList(user.PortalID);
            // An empty role list means no restriction; otherwise at least one selected role must
            // match the user.
            if (roles.Any() && !roles.Any(role => user.IsInRole(role.RoleName)))
            {
                context[OutputToken] = false;
                return null;
            }

            context[OutputToken] = userService.ValidateUser(context.PortalSettings, Username, Password);
            return null;
        }

        /// <summary>
        /// Roles maps role id strings to checkbox values. Only keys whose value is boolean true and
        /// that parse as integers are looked up, so {'5': true, '7': false, 'x': true} yields just
        /// role 5 in the user's portal.
        /// </summary>
        private List<DotNetNuke.Security.Roles.RoleInfo> GetRoleList(int portalId)
        {
            return Roles.Keys
                .Where(key => Roles[key] is bool b && b)
                .Select(roleIdStr =>
                {
                    if (int.TryParse(roleIdStr, out int roleId))
                        return (int?)roleId;
                    return null;
                })
                .Where(roleId => roleId != null)
                .Select(roleId => roleService.GetRoleById(portalId, roleId.Value))
                .ToList();
        }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }
    }
}

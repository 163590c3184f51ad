/*
 * Deletes a role of the current portal, found by id when RoleIdentifier is numeric and by name
 * otherwise, and throws if the identifier is empty, no portal is set, or no role matches.
 */
using System;
using SelteRo.Common2.IoC;
using PlantAnApp.Exceptions;
using DotNetNuke.Security.Roles;
using SelteRo.Common2.Services.Dnn;

using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Role
{
    public class DeleteRole : IoCInjectable, IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string RoleIdentifier { get; set; }
        
        [IoCService]
        public IRoleService roleService { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {

        }

        public IActionResult Execute(ActionContext context)
        {
            // IsNullOrEmpty lets a whitespace identifier through, and it then goes to the name
            // lookup.
            if (string.IsNullOrEmpty(RoleIdentifier))
            {
                throw new InternalException("Delete Role : No value provided for the role identifier!", 
                    "There was an error with deleting the role. Please contact the administrator or check logs for more info.");
            }
            
            if (context.Portal == null)
            {
                throw new InternalException("Delete Role : No portal was set for the current context.", 
                    "There was an error with deleting the role. Please contact the administrator or check logs for more info.");
            }

            RoleInfo role;
            // Any identifier that parses as an integer is looked up as an id, so a role named 42
            // cannot be reached by its name.
            if(Int32.TryParse(RoleIdentifier, out int roleId))
            {
                role = roleService.GetRoleById(context.Portal.PortalId, roleId);
            }
            else
            {
                role = roleService.GetRoleByName(context.Portal.PortalId, RoleIdentifier);
            }

            // Both lookups are scoped to the portal, so a role of another portal is reported as
            // not found and is never deleted.
            if(role == null)
            {
                throw new InternalException("Delete Role : No role was found with the Role Identifier (" + RoleIdentifier + ")!", 
                    "There was an error with deleting the role. Please contact the administrator or check logs for more info.");
            }

            roleService.DeleteRole(role);

            return null;
        }
    }
}

/*
 * Creates a portal role from string action parameters and validates every parameter before the
 * role service is asked to add it. Status, name, portal and name uniqueness are checked first. A
 * RoleInfo with defaults is then built, and the optional group, visibility and auto-assignment
 * values overwrite those defaults. The new role's id can be stored in the context under
 * OutputTokenName.
 */
using System;
using System.Linq;
using SelteRo.Common2.IoC;
using PlantAnApp.Exceptions;
using DotNetNuke.Security.Roles;
using SelteRo.Common2.Services.Dnn;

using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Role
{
    public class CreateRole : IoCInjectable, IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string RoleName { get; set; }
        
        /// <summary>
        /// Empty by default, so the description copied into RoleInfo is not null when the parameter
        /// is unset.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string RoleDescription { get; set; } = "";

        /// <summary>
        /// Required here; it must parse to a defined RoleStatus value.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string RoleStatus { get; set; }

        /// <summary>
        /// A numeric role group id, -1, or a group name matched without regard to case.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string RoleGroupIdentifier { get; set; }

        /// <summary>
        /// Parsed with bool.TryParse, so true or False work but 1 or yes throw; blank means false.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string AddToExistingUsers { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string AutoAssign { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string IsPublic { get; set; }

        /// <summary>
        /// When set, Execute stores the new role id in the context under this name.
        /// </summary>
        [ActionParameter(IsOutputToken = true)]
        public string OutputTokenName { get; set; }

        [IoCService]
        public IRoleService roleService { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
           
        }

        public IActionResult Execute(ActionContext context)
        {
            // Enum.TryParse also accepts numbers, so IsDefined rejects values such as 99 that
            // parse but name no status; a null RoleStatus fails TryParse and throws.
            if (!Enum.TryParse(RoleStatus, out RoleStatus status) || !Enum.IsDefined(typeof(RoleStatus), status))
            {
                throw new InternalException("Create Role : Incorrect value " + RoleStatus + " provided for the role status!", 
                    "There was an error with updating the role. Please contact the administrator or check logs for more info.");
            }

            if (string.IsNullOrWhiteSpace(RoleName))
            {
                throw new InternalException("Create Role : No value provided for the role name!", 
                    "There was an error with creating the role. Please contact the administrator or check logs for more info.");
            }

            if (context.Portal == null)
            {
                throw new InternalException("Create Role : No portal was set for the current context.", 
                    "There was an error with creating the role. Please contact the administrator or check logs for more info.");
            }
            
            // Role names are checked for uniqueness within the current portal only.
            if (roleService.GetRoleByName(context.Portal.PortalId, RoleName) != null)
            {
                throw new InternalException("Create Role : A role with this name already exists.", 
                    "There was an error with creating the role. Please contact the administrator or check logs for more info.");
            }

            // Defaults used when the optional parameters are blank: private, not auto-assigned,
            // and group id -1.
            RoleInfo role = new RoleInfo()
            {
                PortalID = context.Portal.PortalId,
                RoleName = RoleName,
                Description = this.RoleDescription,
                IsPublic = false,
                AutoAssignment = false,
                Status = status,
                RoleGroupID = -1,
                BillingFrequency = "",
                TrialFrequency = ""
            };

            if (!string.IsNullOrWhiteSpace(RoleGroupIdentifier))
            {
                if(Int32.TryParse(RoleGroupIdentifier, out int roleGroupId))
                {
                    // -1 is accepted even though no group has that id, matching the default above;
                    // any other id must belong to one of the portal's groups.
                    if (roleService.GetRoleGroups(context.Portal.PortalId).FirstOrDefault(group => group.RoleGroupID == roleGroupId) == null && roleGroupId != -1)
                    {
                        throw new InternalException(string.Format("Create Role : A invalid role group id ({0}) was provided.", roleGroupId), 
                            "There was an error with creating the role. Please contact the administrator or check logs for more info.");
                    }

                    role.RoleGroupID = roleGroupId;
                }
                else
                {
                    // A non-numeric identifier is taken as a group name and compared without
                    // regard to case, so Staff matches staff.
                    RoleGroupInfo group = roleService.GetRoleGroups(context.Portal.PortalId).FirstOrDefault(g => string.Equals(g.RoleGroupName, RoleGroupIdentifier, StringComparison.InvariantCultureIgnoreCase));
                    if (group == null)
                    {
                        throw new InternalException("Create Role : A invalid role group name (" + RoleGroupIdentifier + ") was provided.", 
                            "There was an error with creating the role. Please contact the administrator or check logs for more info.");
                    }

                    role.RoleGroupID = group.RoleGroupID;
                }
            }

            // Blank IsPublic and AutoAssign keep the false defaults; any other text must parse as
            // a boolean.
            if (!string.IsNullOrWhiteSpace(IsPublic))
            {
                if (!bool.TryParse(IsPublic, out bool isPublicBool))
                {
                    throw new InternalException("Create Role : Incorrect value " + IsPublic + " provided for the Is Public parameter!", 
                        "There was an error with creating the role. Please contact the administrator or check logs for more info.");
                }

                role.IsPublic = isPublicBool;
            }

            if (!string.IsNullOrWhiteSpace(AutoAssign))
            {
                if (!bool.TryParse(AutoAssign, out bool autoAssignBool))
                {
                    throw new InternalException("Create Role : Incorrect value " + AutoAssign + " provided for the Auto Assign parameter!", 
                        "There was an error with creating the role. Please contact the administrator or check logs for more info.");
                }

                role.AutoAssignment = autoAssignBool;
            }

            int roleId;
            // Every check that throws comes before this point, so AddRole is reached only with
            // validated input; AddToExistingUsers only picks its second argument.
            if (!string.IsNullOrWhiteSpace(AddToExistingUsers))
            {
                if (!bool.TryParse(AddToExistingUsers, out bool addToExistingUsers))
                {
                    throw new InternalException("Create Role : Incorrect value " + AddToExistingUsers + " provided for the Add To Existing Users parameter!", 
                        "There was an error with creating the role. Please contact the administrator or check logs for more info.");
                }

                roleId = roleService.AddRole(role, addToExistingUsers);
            }
            else
            {
                roleId = roleService.AddRole(role, false);
            }

            if (!string.IsNullOrWhiteSpace(OutputTokenName))
            {
                // The id returned by AddRole is stored in the context under the configured name.
                context[OutputTokenName] = roleId;
            }

            // Returns no action result; the effects are the created role and the optional token.
            return null;
        }
    }
}

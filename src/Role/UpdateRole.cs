/*
 * Changes an existing role of the current portal, found by numeric id or by name, and applies only
 * the parameters that are not blank. Unlike CreateRole, every field is optional here, status
 * included. The role is handed back to the role service once, at the end, after every parameter
 * has been parsed, so an invalid value throws before any save is requested.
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
    public class UpdateRole : IoCInjectable, IActionImpl
    {
        /// <summary>
        /// A numeric value is always treated as a role id; anything else is a role name.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string RoleIdentifier { get; set; }

        /// <summary>
        /// Blank keeps the current name; no uniqueness check runs before a rename.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string NewRoleName { get; set; }

        /// <summary>
        /// Defaults to empty, which the update treats as blank, so the description can be changed
        /// but not cleared.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string RoleDescription { get; set; } = "";

        /// <summary>
        /// Optional here; when given, it must be a defined RoleStatus name or number.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string RoleStatus { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string RoleGroupIdentifier { get; set; }

        /// <summary>
        /// Passed to UpdateRole as its second argument; blank means false.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string AddToExistingUsers { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string AutoAssign { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string IsPublic { get; set; }

        [IoCService]
        public IRoleService roleService { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {

        }

        public IActionResult Execute(ActionContext context)
        {
            // IsNullOrEmpty lets a whitespace identifier through to the name lookup.
            if (string.IsNullOrEmpty(RoleIdentifier))
            {
                throw new InternalException("Update Role : No value provided for the role identifier!", 
                    "There was an error with updating the role. Please contact the administrator or check logs for more info.");
            }
            
            if (context.Portal == null)
            {
                throw new InternalException("Update Role : No portal was set for the current context.", 
                    "There was an error with updating the role. Please contact the administrator or check logs for more info.");
            }

            RoleInfo role;
            // An identifier such as 42 is looked up as role id 42, never as a role named 42.
            if(Int32.TryParse(RoleIdentifier, out int roleId))
            {
                role = roleService.GetRoleById(context.Portal.PortalId, roleId);
            }
            else
            {
                role = roleService.GetRoleByName(context.Portal.PortalId, RoleIdentifier);
            }

            // Both lookups are scoped to the current portal, so a role of another portal is
            // reported as not found.
            if(role == null)
            {
                throw new InternalException("Update Role : No role was found with the Role Identifier (" + RoleIdentifier + ")!", 
                    "There was an error with updating the role. Please contact the administrator or check logs for more info.");
            }

            // Same group rules as CreateRole: a number must be -1 or an existing group id of this
            // portal, and anything else must be a group name, matched without regard to case.
            if (!string.IsNullOrWhiteSpace(RoleGroupIdentifier))
            {
                if (Int32.TryParse(RoleGroupIdentifier, out int roleGroupId))
                {
                    if (roleService.GetRoleGroups(context.Portal.PortalId).FirstOrDefault(group => group.RoleGroupID == roleGroupId) == null && roleGroupId != -1)
                    {
                        throw new InternalException(string.Format("Update Role : A invalid role group id ({0}) was provided.", roleGroupId), 
                             "There was an error with updating the role. Please contact the administrator or check logs for more info.");
                    }

                    role.RoleGroupID = roleGroupId;
                }
                else
                {
                    RoleGroupInfo group = roleService.GetRoleGroups(context.Portal.PortalId).FirstOrDefault(g => string.Equals(g.RoleGroupName, RoleGroupIdentifier, StringComparison.InvariantCultureIgnoreCase));
                    if (group == null)
                    {
                        throw new InternalException("Update Role : A invalid role group name (" + RoleGroupIdentifier + ") was provided.", 
                            "There was an error with updating the role. Please contact the administrator or check logs for more info.");
                    }

                    role.RoleGroupID = group.RoleGroupID;
                }
            }

            if (!string.IsNullOrWhiteSpace(RoleStatus))
            {
                // TryParse accepts numbers, so IsDefined rejects values such as 99 that name no
                // status.
                if (Enum.TryParse(RoleStatus, out RoleStatus status) && Enum.IsDefined(typeof(RoleStatus), status))
                {
                    role.Status = status;
                }
                else
                {
                    throw new InternalException("Update Role : Incorrect value " + RoleStatus + " provided for the role status!", 
                        "There was an error with updating the role. Please contact the administrator or check logs for more info.");
                }
            }

            // NewRoleName and RoleDescription overwrite the loaded values only when they contain
            // text that is not whitespace.
            if (!string.IsNullOrWhiteSpace(NewRoleName))
            {
                role.RoleName = NewRoleName;
            }

            if (!string.IsNullOrWhiteSpace(RoleDescription))
            {
                role.Description = RoleDescription;
            }

            // Boolean flags accept only text that bool.TryParse understands, such as true or
            // FALSE; blank leaves the stored value unchanged.
            if (!string.IsNullOrWhiteSpace(IsPublic))
            {
                if (!bool.TryParse(IsPublic, out bool isPublicBool))
                {
                    throw new InternalException("Update Role : Incorrect value " + IsPublic + " provided for the Is Public parameter!", 
                        "There was an error with updating the role. Please contact the administrator or check logs for more info.");
                }

                role.IsPublic = isPublicBool;
            }

            if (!string.IsNullOrWhiteSpace(AutoAssign))
            {
                if (!bool.TryParse(AutoAssign, out bool autoAssignBool))
                {
                    throw new InternalException("Update Role : Incorrect value " + AutoAssign + " provided for the Auto Assign parameter!", 
                        "There was an error with updating the role. Please contact the administrator or check logs for more info.");
                }

                role.AutoAssignment = autoAssignBool;
            }

            // Every parameter has been validated by this point, so the service call below is
            // reached only with accepted values.
            if (!string.IsNullOrWhiteSpace(AddToExistingUsers))
            {
                if (!bool.TryParse(AddToExistingUsers, out bool addToExistingUsers))
                {
                    throw new InternalException("Update Role : Incorrect value " + AddToExistingUsers + " provided for the Add To Existing Users parameter!", 
                        "There was an error with updating the role. Please contact the administrator or check logs for more info.");
                }

                roleService.UpdateRole(role, addToExistingUsers);
            }
            else
            {
                roleService.UpdateRole(role, false);
            }

            // Returns no action result; the effect is the saved role.
            return null;
        }
    }
}

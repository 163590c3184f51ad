/*
 * Wraps one newly created portal and builds users, roles, role groups, list entries, profile
 * properties and ActionContexts bound to it. The helpers write through the platform controllers,
 * and names carry the portal id where they would otherwise clash.
 */
using System;
using DotNetNuke.Common.Lists;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Profile;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Roles;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Tests
{
    /// <summary>
    /// A new portal of the host stand-in for each test, so that tests share no users or roles.
    /// </summary>
    internal class Site
    {
        public Site()
        {
            // The GUID keeps each portal's name distinct, and PortalSettings loads the portal by
            // the id that AddPortal returns.
            Portal = new PortalSettings(PortalController.Instance.AddPortal(new PortalInfo { PortalName = "Portal " + Guid.NewGuid() }));
        }

        public PortalSettings Portal { get; }

        public int Id => Portal.PortalId;

        /// <summary>
        /// The user argument becomes the acting user, and each user in users is listed by id in
        /// context.Users.
        /// </summary>
        public ActionContext Context(UserInfo user = null, params UserInfo[] users)
        {
            var context = new ActionContext { Portal = Portal, User = user };
            foreach (var listed in users)
            {
                context.Users.Add(listed.UserID);
            }
            return context;
        }

        public UserInfo User(string name, bool approved = true)
        {
            // The username and email carry the portal id, so the same name can be used in several
            // portals.
            var user = new UserInfo { PortalID = Id, Username = name + Id, DisplayName = name, Email = name + Id + "@example.com" };
            user.Membership.Approved = approved;
            user.Membership.Password = "secret-1";
            UserController.CreateUser(ref user);
            // Reloaded so that the caller gets the stored record with its UserID.
            return Reload(user);
        }

        public UserInfo Reload(UserInfo user)
        {
            return UserController.GetUserById(Id, user.UserID);
        }

        public RoleInfo Role(string name, params UserInfo[] members)
        {
            var role = new RoleInfo { PortalID = Id, RoleName = name, Status = RoleStatus.Approved };
            // The memberships below use the RoleID that AddRole fills in.
            RoleController.AddRole(role, false);
            foreach (var member in members)
            {
                RoleController.AddUserRole(Id, member.UserID, role.RoleID, RoleStatus.Approved, false, new DateTime(2029, 1, 1), new DateTime(2030, 1, 1));
            }
            return role;
        }

        public int Group(string name)
        {
            return RoleController.AddRoleGroup(new RoleGroupInfo { PortalID = Id, RoleGroupName = name });
        }

        /// <summary>
        /// A country named after the portal, as the host's Country list is shared.
        /// </summary>
        public ListEntryInfo Country()
        {
            var country = new ListEntryInfo { ListName = "Country", Value = "C" + Id, Text = "Land " + Id };
            new ListController().AddListEntry(country);
            return country;
        }

        public void Property(string name, string dataType)
        {
            // The data type entry is added first because the property definition refers to it by
            // its id.
            var dataTypeId = new ListController().AddListEntry(new ListEntryInfo { ListName = "DataType", Value = dataType, Text = dataType });
            ProfileController.AddPropertyDefinition(new ProfilePropertyDefinition { PortalId = Id, PropertyName = name, DataType = dataTypeId });
        }
    }
}

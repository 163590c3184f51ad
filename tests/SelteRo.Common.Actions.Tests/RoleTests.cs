/*
 * Run the role actions through the workflow runner on a fresh portal and read roles and
 * memberships back from RoleController. Roles and groups are identified either by numeric id or by
 * name, and names match regardless of case. Refused settings must raise InternalException and
 * leave the portal's roles unchanged.
 */
using System.Linq;
using DotNetNuke.Security.Roles;
using PlantAnApp.Exceptions;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class RoleTests
    {
        [Fact]
        public void CreateRoleSetsGroupStatusAndFlagsAndGivesItsId()
        {
            var site = new Site();
            var staff = site.Group("Staff");
            var ada = site.User("ada");
            var context = site.Context();
            // The first row passes the group by id and sets every flag, so the user already on the
            // portal joins Editors. The second names the group in lower case and leaves IsPublic
            // and AutoAssign at false.
            Run(context, new[]
            {
                Action("Role.CreateRole", new { RoleName = "Editors", RoleStatus = "Approved", RoleGroupIdentifier = staff.ToString(), IsPublic = "true", AutoAssign = "True", AddToExistingUsers = "true", OutputTokenName = "EditorsId" }),
                Action("Role.CreateRole", new { RoleName = "Guests", RoleStatus = "Pending", RoleGroupIdentifier = "staff", OutputTokenName = "GuestsId" })
            });

            var roles = RoleController.GetRoles(site.Id);
            // Each OutputTokenName holds the id of the role just created, which is used here to
            // find that role.
            var editors = roles.Single(r => r.RoleID.ToString() == context["EditorsId"].ToString());
            var guests = roles.Single(r => r.RoleID.ToString() == context["GuestsId"].ToString());
            Assert.Equal(new object[] { "Editors", staff, RoleStatus.Approved, true, true }, new object[] { editors.RoleName, editors.RoleGroupID, editors.Status, editors.IsPublic, editors.AutoAssignment });
            Assert.Equal(new object[] { "Guests", staff, RoleStatus.Pending, false, false }, new object[] { guests.RoleName, guests.RoleGroupID, guests.Status, guests.IsPublic, guests.AutoAssignment });
            // Only Editors had AddToExistingUsers, so the user holds just that role.
            Assert.Equal(new[] { "Editors" }, site.Reload(ada).Roles);
        }

        /// <summary>
        /// Rows cover a name already taken, a misspelled status, a bare number as status, an
        /// unknown group id and an unknown group name.
        /// </summary>
        [Theory]
        [InlineData("Editors", "Approved", "", "already exists")]
        [InlineData("New", "Aproved", "", "role status")]
        [InlineData("New", "7", "", "role status")]
        [InlineData("New", "Approved", "999999", "role group id")]
        [InlineData("New", "Approved", "Nobody", "role group name")]
        public void CreateRoleRefusesBadSettings(string name, string status, string group, string error)
        {
            var site = new Site();
            site.Role("Editors");

            var ex = Assert.Throws<InternalException>(() => Run(site.Context(), new[] { Action("Role.CreateRole", new { RoleName = name, RoleStatus = status, RoleGroupIdentifier = group }) }));
            Assert.Contains(error, ex.Message);
            // The single remaining role is the one made in setup, so no refused call created a
            // role.
            Assert.Single(RoleController.GetRoles(site.Id));
        }

        [Fact]
        public void UpdateRoleChangesTheRoleFoundByName()
        {
            var site = new Site();
            var staff = site.Group("Staff");
            var role = site.Role("Editors");
            var ada = site.User("ada");
            var context = site.Context();
            // The identifier editors finds Editors despite the case, and the group is given by
            // name.
            Run(context, new[] { Action("Role.UpdateRole", new { RoleIdentifier = "editors", NewRoleName = "Writers", RoleStatus = "Disabled", RoleGroupIdentifier = "Staff", IsPublic = "true", AddToExistingUsers = "true" }) });

            var updated = RoleController.GetRoles(site.Id).Single();
            // The id is kept while the name, group, status and IsPublic change.
            Assert.Equal(new object[] { role.RoleID, "Writers", staff, RoleStatus.Disabled, true }, new object[] { updated.RoleID, updated.RoleName, updated.RoleGroupID, updated.Status, updated.IsPublic });
            Assert.True(site.Reload(ada).IsInRole("Writers"));
            // The old name no longer resolves after the rename.
            var ex = Assert.Throws<InternalException>(() => Run(context, new[] { Action("Role.UpdateRole", new { RoleIdentifier = "Editors" }) }));
            Assert.Contains("No role was found", ex.Message);
        }

        [Fact]
        public void DeleteRoleRemovesTheRoleFoundByIdAndItsMembers()
        {
            var site = new Site();
            var ada = site.User("ada");
            var role = site.Role("Editors", ada);
            var context = site.Context();
            // Here RoleIdentifier is the numeric id.
            Run(context, new[] { Action("Role.DeleteRole", new { RoleIdentifier = role.RoleID.ToString() }) });

            Assert.Empty(RoleController.GetRoles(site.Id));
            // Deleting the role also removes the user's membership.
            Assert.False(site.Reload(ada).IsInRole("Editors"));
            var ex = Assert.Throws<InternalException>(() => Run(context, new[] { Action("Role.DeleteRole", new { RoleIdentifier = "Editors" }) }));
            Assert.Contains("No role was found", ex.Message);
        }
    }
}

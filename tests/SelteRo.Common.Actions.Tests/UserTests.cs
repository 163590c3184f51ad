/*
 * Tests the user actions for approval, cache clearing, deletion, granting and revoking roles, and
 * profile updates. Each action object is configured through its properties and run directly with
 * Exec, except in the first test, which goes through the engine and expects a refusal. Each test
 * builds a fresh Site, adds users, roles or profile properties, and runs the action. It then
 * reloads the users to check what was stored and ends with the inputs that must throw. Sql reads
 * and writes the Users table through its own SQLite connection, outside the actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Common.Lists;
using DotNetNuke.Security.Roles;
using Mono.Data.Sqlite;
using PlantAnApp.Exceptions;
using PlantAnApp.Ioc;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Orm.Db.Services;
using SelteRo.Common.Actions.User;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    /// <summary>
    /// The user actions need a licence, which the engine refuses; they are run from the action itself.
    /// </summary>
    public class UserTests
    {
        /// <summary>
        /// Gives Init empty string and settings dictionaries, then runs Execute on the given
        /// context, so everything the test varies is carried by the action's properties.
        /// </summary>
        private static void Exec(IActionImpl action, ActionContext context)
        {
            action.Init(new StringsDictionary(), new SettingsDictionary());
            action.Execute(context);
        }

        [Fact]
        public void TheEngineRefusesAnUnlicensedUserAction()
        {
            var site = new Site();
            var ada = site.User("ada", approved: false);

            // Workflow serializes the action list to JSON and binds it as an ActionEvent; the
            // reload afterwards shows ada is still unapproved, so the refusal left no change
            // behind.
            var ex = Assert.Throws<InternalException>(() => Run(site.Context(ada), new[] { Action("User.AuthorizeUser") }));
            Assert.Contains("not licensed", ex.Message);
            Assert.False(site.Reload(ada).Membership.Approved);
        }

        [Fact]
        public void AuthorizeAndUnauthorizeUserSetTheApprovalOfCurrentAndListedUsers()
        {
            var site = new Site();
            var ada = site.User("ada", approved: false);
            var bob = site.User("bob", approved: false);

            // ada is passed as the current user and bob as a listed user, and both get approved;
            // UnauthorizeUser then runs with no current user and only bob listed, so only bob ends
            // unapproved.
            Exec(new AuthorizeUser(), site.Context(ada, bob));
            Exec(new UnauthorizeUser(), site.Context(null, bob));

            Assert.True(site.Reload(ada).Membership.Approved);
            Assert.False(site.Reload(bob).Membership.Approved);
            // An ActionContext built by hand, holding only a User and not made by the site, is
            // expected to make AuthorizeUser throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Exec(new AuthorizeUser(), new ActionContext { User = bob }));
        }

        [Fact]
        public void ClearUserCacheDropsUnsavedChangesOfTheUser()
        {
            var site = new Site();
            var ada = site.User("ada");
            // The display name is changed only on the in-memory object; after ClearUserCache the
            // reload returns the stored "ada", showing the unsaved copy was dropped.
            ada.DisplayName = "changed, not saved";
            var context = site.Context();
            context["Who"] = ada.Username;

            // "[Who]" is a token resolved from the context entry Who, which holds ada's username;
            // the literal "nobody" matches no user and must fail with "Could not find".
            Exec(new ClearUserCache { UserToken = "[Who]" }, context);
            Assert.Equal("ada", site.Reload(ada).DisplayName);
            var ex = Assert.Throws<InternalException>(() => Exec(new ClearUserCache { UserToken = "nobody" }, context));
            Assert.Contains("Could not find", ex.Message);
        }

        [Fact]
        public void DeleteUserFlagsOrRemovesTheListedUsers()
        {
            var site = new Site();
            var ada = site.User("ada");
            var bob = site.User("bob");
            // Sql always binds @id, so the CREATE statement receives bob's id too; the inserted
            // row lets the hard delete be checked against the table itself.
            Sql("CREATE TABLE IF NOT EXISTS Users (UserID INTEGER)", bob.UserID);
            Sql("INSERT INTO Users (UserID) VALUES (@id)", bob.UserID);

            // Without HardDelete ada is only flagged: she still reloads, with IsDeleted set. With
            // HardDelete bob no longer reloads and his Users row is gone. COUNT(*) comes back as a
            // long, hence 0L.
            Exec(new DeleteUser(), site.Context(null, ada));
            Exec(new DeleteUser { HardDelete = true }, site.Context(null, bob));

            Assert.True(site.Reload(ada).IsDeleted);
            Assert.Null(site.Reload(bob));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM Users WHERE UserID = @id", bob.UserID));
            Assert.Throws<ArgumentException>(() => Exec(new DeleteUser(), new ActionContext()));
        }

        /// <summary>
        /// Each case gives the expected EffectiveDate (null means DateTime.MinValue) and ExpiryDate
        /// ("now+10" means today plus ten days). OffsetFromNow has no start and adds RoleExpiration
        /// 10 to today. DatePickers uses 2030-02-01 and 2030-03-01 as given. DateWithOffset adds
        /// ExtensionDays 10 to 2030-02-01, giving 2030-02-11. DateTokens resolves [Start] and [End]
        /// from the context. ExtendFromCurrent depends on ada's existing Editors membership.
        /// </summary>
        [Theory]
        [InlineData(DateSelectionMode.OffsetFromNow, null, "now+10")]
        [InlineData(DateSelectionMode.DatePickers, "2030-02-01", "2030-03-01")]
        [InlineData(DateSelectionMode.DateWithOffset, "2030-02-01", "2030-02-11")]
        [InlineData(DateSelectionMode.DateTokens, "2031-05-06", "2031-06-07")]
        [InlineData(DateSelectionMode.ExtendFromCurrent, "2029-01-01", "2030-01-11")]
        public void GrantRoleSetsTheValidityPeriodOfEachMode(DateSelectionMode mode, string start, string expiry)
        {
            var site = new Site();
            var ada = site.User("ada");
            var role = site.Role("Editors", ada);
            // The current user is a copy of ada reloaded after site.Role was called with her.
            var context = site.Context(site.Reload(ada));
            context["Start"] = "2031-05-06";
            context["End"] = "2031-06-07";

            Exec(new GrantRole
            {
                RoleNames = "Editors",
                DateSelectionMode = mode,
                StartDate = new DateTime(2030, 2, 1),
                ExpireDate = new DateTime(2030, 3, 1),
                RoleExpiration = "10",
                ExtensionDays = "10",
                StartDateToken = "[Start]",
                ExpireDateToken = "[End]"
            }, context);

            // Reads the stored grant for this site, user and role, whose dates the asserts
            // compare.
            var granted = RoleController.GetUserRole(site.Id, ada.UserID, role.RoleID);
            Assert.Equal(start == null ? DateTime.MinValue : DateTime.Parse(start), granted.EffectiveDate);
            Assert.Equal(expiry == "now+10" ? DateTime.Today.AddDays(10) : DateTime.Parse(expiry), granted.ExpiryDate);
        }

        [Fact]
        public void GrantRoleGivesTheListedRolesToTheNamedUserOnly()
        {
            var site = new Site();
            var ada = site.User("ada");
            var bob = site.User("bob");
            var writers = site.Role("Writers");
            site.Role("Editors");

            // RoleNames has a leading space, an empty entry, an unknown name and a case-different
            // duplicate. bob ends with exactly Writers (from RoleId) then Editors once, so blanks
            // and unknowns are skipped and the duplicate collapses. ada, the current user, gets
            // nothing because GrantToUserIdOrName names bob.
            Exec(new GrantRole { RoleNames = " editors,, Nobody,Editors", RoleId = writers.RoleID.ToString(), GrantToUserIdOrName = bob.Username, RoleExpiration = "" }, site.Context(ada));

            Assert.Empty(site.Reload(ada).Roles);
            Assert.Equal(new[] { "Writers", "Editors" }, site.Reload(bob).Roles);
            // A non-numeric RoleExpiration gives InternalException, while a grantee name matching
            // no user gives ArgumentException.
            Assert.Throws<InternalException>(() => Exec(new GrantRole { RoleNames = "Editors", RoleExpiration = "ten" }, site.Context(ada)));
            Assert.Throws<ArgumentException>(() => Exec(new GrantRole { RoleNames = "Editors", GrantToUserIdOrName = "nobody", RoleExpiration = "" }, site.Context(ada)));
        }

        [Fact]
        public void RevokeRoleRemovesTheRolesFromCurrentAndListedUsers()
        {
            var site = new Site();
            var ada = site.User("ada");
            var bob = site.User("bob");
            var editors = site.Role("Editors", ada, bob);
            site.Role("Writers", bob);

            // Editors is removed from the reloaded current user ada and the listed user bob; bob's
            // Writers membership, not named by RoleId, stays.
            Exec(new RevokeRole { RoleId = editors.RoleID.ToString() }, site.Context(site.Reload(ada), bob));

            Assert.Empty(site.Reload(ada).Roles);
            Assert.Equal(new[] { "Writers" }, site.Reload(bob).Roles);
            Assert.Throws<ArgumentException>(() => Exec(new RevokeRole { RoleNames = "Writers" }, new ActionContext()));
        }

        [Fact]
        public void UpdateUserProfileSetsNamesPasswordAndProperties()
        {
            var site = new Site();
            // City is a plain text property and Country is backed by the Country list, so its
            // stored value is a list entry id, not the text.
            site.Property("City", "Text");
            site.Property("Country", "Country");
            var country = site.Country();
            var ada = site.User("ada");
            var context = site.Context(ada);
            // UpdateEmailField "Mail" takes its value from the context entry Mail, while "Ada L."
            // and the password are stored as written.
            context["Mail"] = "new@example.com";
            context["Town"] = "Berlin";
            var info = new ActionInfo();
            // This column dictionary is registered on the AdditionalProperties parameter with type
            // FieldOrExpression. It is kept in a variable so its type can be changed later; info
            // still holds the same object.
            var column = new SettingsDictionary { ["Id"] = "PropertyValue", ["Type"] = "FieldOrExpression" };
            info.Definition.Parameters.Add(new ActionParameterDefinition
            {
                Id = "AdditionalProperties",
                Settings = new SettingsDictionary { ["Columns"] = new List<object> { column } }
            });

            Exec(new UpdateUserProfile
            {
                UpdateDisplayNameField = "Ada L.",
                UpdateEmailField = "Mail",
                UpdatePasswordField = "better-secret",
                AdditionalProperties = new ListOfItems { Row("City", "[Town]"), Row("Country", country.Text) },
                ActionInfo = info
            }, context);

            var saved = site.Reload(ada);
            Assert.Equal(new[] { "Ada L.", "new@example.com", "better-secret" }, new[] { saved.DisplayName, saved.Email, saved.Membership.Password });
            // Row marks values as expressions, so "[Town]" resolves to Berlin; the country's text
            // is stored as its EntryID.
            Assert.Equal(new[] { "Berlin", country.EntryID.ToString() }, saved.Profile.ProfileProperties.Select(p => p.PropertyValue));
            // "short" is rejected with a plain Exception whose message is exactly "Invalid
            // Password".
            var ex = Assert.Throws<Exception>(() => Exec(new UpdateUserProfile { UpdateDisplayNameField = "", UpdateEmailField = "", UpdatePasswordField = "short" }, context));
            Assert.Equal("Invalid Password", ex.Message);

            // Adding site.Id to the value and text gives this entry a value and text of its own in
            // the shared Country list.
            var france = new ListEntryInfo { ListName = "Country", Value = "F" + site.Id, Text = "France " + site.Id };
            new ListController().AddListEntry(france);
            // With the column switched to Text, the France text is still saved as its EntryID.
            column["Type"] = "Text";
            Exec(new UpdateUserProfile { UpdateDisplayNameField = "", UpdateEmailField = "", UpdatePasswordField = "", AdditionalProperties = new ListOfItems { Row("Country", france.Text) }, ActionInfo = info }, context);
            Assert.Equal(france.EntryID.ToString(), site.Reload(ada).Profile.GetProperty("Country").PropertyValue);
            // An identifier that matches no user, run on a context with no current user, gives
            // InternalException.
            Assert.Throws<InternalException>(() => Exec(new UpdateUserProfile { UserIdentifier = "nobody", UpdateDisplayNameField = "", UpdateEmailField = "", UpdatePasswordField = "", AdditionalProperties = new ListOfItems(), ActionInfo = info }, site.Context()));
        }

        [Fact]
        public void ObsoleteUpdateUserProfileWritesTheFormFieldsOfProfileProperties()
        {
            var site = new Site();
            site.Property("City", "Text");
            site.Property("Country", "Country");
            site.Property("USState", "USState");
            var country = site.Country();
            var state = new ListEntryInfo { ListName = "USState", Value = "S" + site.Id, Text = "State " + site.Id };
            new ListController().AddListEntry(state);
            var ada = site.User("ada");
            var context = site.Context(ada);
            context["City"] = "Paris";
            context["Country"] = country.Text;
            context["USState"] = state.Text;
            context["Name"] = "Ada B.";
            // The password comes from this field, whose Data marks it as an open-password input.
            context["Secret"] = new ContextField { ValueObj = "other-secret", Data = new Dictionary<string, object> { ["InputTypeStr"] = "open-password" } };

            // The legacy action reads City, Country and USState from context entries with the same
            // names. UpdateDisplayName names the Name entry, while the email is a literal.
            Exec(new User.Obsolete.UpdateUserProfile { UpdateDisplayName = "Name", UpdateEmail = "ada@example.org", UpdatePassword = true }, context);

            var saved = site.Reload(ada);
            Assert.Equal(new[] { "Ada B.", "ada@example.org", "other-secret" }, new[] { saved.DisplayName, saved.Email, saved.Membership.Password });
            // Both list-backed properties, Country and USState, are stored as entry ids.
            Assert.Equal(new[] { "Paris", country.EntryID.ToString(), state.EntryID.ToString() }, saved.Profile.ProfileProperties.Select(p => p.PropertyValue));
            // Changing the field's value in DataStore makes the second run submit "short", which
            // must fail the password check.
            context.DataStore["Secret"].ValueObj = "short";
            var ex = Assert.Throws<Exception>(() => Exec(new User.Obsolete.UpdateUserProfile { UpdatePassword = true }, context));
            Assert.Equal("Invalid Password", ex.Message);
            Assert.Throws<InternalException>(() => Exec(new User.Obsolete.UpdateUserProfile { UserIdentifier = "nobody" }, site.Context()));
        }

        /// <summary>
        /// Builds one AdditionalProperties row whose keys are the ones the actions read.
        /// PropertyValueIsExpression is true, so tokens in the value are resolved.
        /// </summary>
        private static Dictionary<string, object> Row(string property, string value)
        {
            return new Dictionary<string, object> { ["UserProfileProperty"] = property, ["PropertyValue"] = value, ["PropertyValueIsExpression"] = true };
        }

        private static object Sql(string sql, int userId)
        {
            // The connection string comes from the default connection of the resolver in the root
            // container, so Sql reads and writes the database the actions use.
            using (var connection = new SqliteConnection(RootContainer.ServiceResolver().Resolve<IDbConnectionResolver>().Default.ConnectionString))
            using (var command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@id", userId);
                // Returns the first column of the first row, which is what the COUNT assertion
                // compares.
                return command.ExecuteScalar();
            }
        }
    }
}

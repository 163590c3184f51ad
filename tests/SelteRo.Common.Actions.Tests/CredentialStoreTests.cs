/*
 * Exercises the credential store actions by calling each action object's Init and Execute
 * directly, with one ActionContext carried through a chain of calls. Results pass from one action
 * to the next only through tokens. A group is added and found, an entry is written with tokenized
 * settings, read back, looked up by owner, updated, deleted, and then each action's failure
 * message is checked. Fails compares only the start of the thrown message.
 */
using System;
using System.Collections.Generic;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using SelteRo.Common.Actions.CredentialStore;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    /// <summary>
    /// The credential store actions need a licence, which the engine refuses; they are run from
    /// the action itself, on the one store of the default container.
    /// </summary>
    public class CredentialStoreTests
    {
        /// <summary>
        /// The type settings tell an action which setting key plays each role, such as entry name
        /// or group, and the settings hold the values. Null arguments become empty dictionaries, so
        /// actions configured only through their own properties need neither.
        /// </summary>
        private static void Exec(IActionImpl action, ActionContext context, StringsDictionary typeSettings = null, SettingsDictionary settings = null)
        {
            action.Init(typeSettings ?? new StringsDictionary(), settings ?? new SettingsDictionary());
            action.Execute(context);
        }

        private static void Fails(string message, IActionImpl action, ActionContext context, StringsDictionary typeSettings = null, SettingsDictionary settings = null)
        {
            // If nothing is thrown, Record.Exception returns null and reading Message fails, so
            // the test still fails.
            Assert.StartsWith(message, Record.Exception(() => Exec(action, context, typeSettings, settings)).Message);
        }

        [Fact]
        public void TheEngineRefusesCredentialStoreActions()
        {
            // AddEntry is built as a raw type-and-definition dictionary, with its group parameter
            // declared as a Database parameter, instead of through the Action helper.
            var addEntry = new Dictionary<string, object>
            {
                ["Type"] = "SelteRo.Common.Actions.CredentialStore.AddEntry",
                ["Definition"] = new { Settings = new { GroupParam = "Group" }, Parameters = new[] { new { Id = "Group", Settings = new { TypeName = "Database" } } } }
            };

            foreach (var action in new[] { Action("CredentialStore.AddGroup", new { Type = "Database", GroupName = "refused" }), addEntry })
            {
                // Both action shapes must be refused by Run with the licence message.
                var ex = Assert.Throws<InternalException>(() => Run(new ActionContext(), new[] { action }));
                Assert.EndsWith("which is not licensed.", ex.Message);
            }
        }

        [Fact]
        public void EntriesWrittenByOneActionAreReadByTheNext()
        {
            var site = new Site();
            var ada = site.User("ada");
            var context = site.Context(ada);
            // Adding the site id to the group name gives each run its own group in the one shared
            // store.
            var group = "Shop " + site.Id;
            context["Secret"] = "pw-1";

            // AddGroup writes the new group's id into GroupId. FindGroup, given the same type and
            // name, must write that same id into Found.
            Exec(new AddGroup { Type = "Database", GroupName = group, GroupIdTokenName = "GroupId" }, context);
            Exec(new FindGroup { Type = "Database", GroupName = group, OutputToken = "Found" }, context);
            Assert.Equal(context["GroupId"].ValueObj(), context["Found"].ValueObj());

            // Each role maps to a setting key. Settings with no role, such as Password and Server,
            // are stored as entry data. The Name value is token-replaced, so "[User:DisplayName]"
            // becomes the current user's display name.
            var addTypes = new StringsDictionary { ["EntryNameParam"] = "Name", ["EntryIdParam"] = "IdToken", ["GroupParam"] = "Group", ["UserIdParam"] = "User" };
            Exec(new AddEntry(), context, addTypes, new SettingsDictionary { ["Name"] = "Key of [User:DisplayName]", ["IdToken"] = "[EntryId]", ["Group"] = "[GroupId]", ["User"] = "[User:UserID]", ["Password"] = "[Secret]", ["Server"] = "db.local" });
            // AddEntry stores the new entry id in the token named by the IdToken setting,
            // "[EntryId]".
            var id = context["EntryId"].ValueObj().ToString();

            // GetEntry writes the name and group to CredentialEntryInfo tokens and the data fields
            // to CredentialEntryData tokens. The role-mapped IdToken setting is not stored among
            // the data.
            Exec(new GetEntry { EntryId = id }, context);
            Assert.Equal(("Key of ada", group, "pw-1", "db.local"), (context["CredentialEntryInfo:EntryName"].ToString(), context["CredentialEntryInfo:GroupName"].ToString(), context["CredentialEntryData:Password"].ToString(), context["CredentialEntryData:Server"].ToString()));
            Assert.Null(context["CredentialEntryData:IdToken"]);
            // A username is accepted as UserId, and the entry the user owns in the group is found
            // by type and group name.
            Exec(new GetUserEntry { UserId = ada.Username, TypeName = "Database", GroupName = group, OutputEntryId = "Mine" }, context);
            Assert.Equal(id, context["Mine"].ToString());

            var updateTypes = new StringsDictionary { ["EntryIdParam"] = "Id", ["EntryNameParam"] = "Name", ["UserIdParam"] = "User" };
            // The update renames the entry and changes the password while Server survives. The
            // empty User setting clears the owner, so the later lookup for the current user leaves
            // Mine null.
            Exec(new UpdateEntry(), context, updateTypes, new SettingsDictionary { ["Id"] = "[EntryId]", ["Name"] = "Renamed", ["User"] = "", ["Password"] = "pw-2" });
            Exec(new GetEntry { EntryId = id }, context);
            Assert.Equal(("Renamed", "pw-2", "db.local"), (context["CredentialEntryInfo:EntryName"].ToString(), context["CredentialEntryData:Password"].ToString(), context["CredentialEntryData:Server"].ToString()));
            Exec(new GetUserEntry { UseCurrentUser = true, TypeName = "Database", GroupName = group, OutputEntryId = "Mine" }, context);
            Assert.Null(context["Mine"].ValueObj());

            Exec(new DeleteEntry { EntryId = id }, context);
            var after = site.Context(ada);
            // After deletion, GetEntry on a fresh context sets no tokens rather than throwing.
            Exec(new GetEntry { EntryId = id }, after);
            Assert.Empty(after.DataStore);

            // AddGroup and FindGroup word an unknown type differently. FindGroup with an unknown
            // group name only nulls its output token.
            Fails("Could not find the credential type", new AddGroup { Type = "Nothing", GroupName = group }, context);
            Fails("Could not find the connector type", new FindGroup { Type = "Nothing", GroupName = group }, context);
            Exec(new FindGroup { Type = "Database", GroupName = "no " + group, OutputToken = "Found" }, context);
            Assert.Null(context["Found"].ValueObj());
            // A Group value that is not a numeric id is refused.
            Fails("Invalid GroupId", new AddEntry(), context, addTypes, new SettingsDictionary { ["Name"] = "x", ["Group"] = "shop" });
            Fails("Could not identify the provided user.", new GetUserEntry { UserId = "nobody", TypeName = "Database", GroupName = group, OutputEntryId = "Mine" }, context);
            Fails("No connector group with name 'no " + group + "' found.", new GetUserEntry { UseCurrentUser = true, TypeName = "Database", GroupName = "no " + group, OutputEntryId = "Mine" }, context);
            // An empty entry id for an update is refused, and so is a second delete of an entry
            // already removed.
            Fails("Data was not saved due to an invalid EntryId!", new UpdateEntry(), context, updateTypes, new SettingsDictionary { ["Id"] = "" });
            Fails("An error occurred while deleting the entry.", new DeleteEntry { EntryId = id }, context);
        }
    }
}

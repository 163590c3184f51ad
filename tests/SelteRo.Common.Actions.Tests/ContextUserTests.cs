/*
 * Checks the two user actions through the shared Workflow runner. Context.ChangeUser replaces the
 * context's current user with one found from a token value. Context.LoadUser fills the context's
 * user list from a comma-separated mix of ids, usernames and emails, and can be limited to one
 * portal given by name or by id.
 */
using PlantAnApp.Lib.Helpers.Types;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class ContextUserTests
    {
        [Theory]
        [InlineData("id")]
        [InlineData("name")]
        [InlineData("email")]
        [InlineData("unknown")]
        public void ChangeUserFindsTheUserByIdNameOrEmail(string by)
        {
            var site = new Site();
            var ada = site.User("ada");
            var context = site.Context(site.User("bob"));
            // The action gets the value only through the "[Who]" token. The value is the user id
            // as text, the username, the email, or an address that matches no user.
            context["Who"] = by == "id" ? ada.UserID.ToString() : by == "name" ? ada.Username : by == "email" ? ada.Email : "nobody@example.com";
            Run(context, new[] { Action("Context.ChangeUser", new { Id = "[Who]" }) });

            // An unmatched value leaves the context with no user at all, rather than keeping the
            // starting user.
            Assert.Equal(by == "unknown" ? (int?)null : ada.UserID, context.User?.UserID);
        }

        [Fact]
        public void LoadUserAddsTheFoundUsersOnThePortalByNameOrIdOrOnAll()
        {
            var site = new Site();
            var other = new Site();
            var ada = site.User("ada");
            var bob = site.User("bob");
            var eve = other.User("eve");

            var byName = new ActionContext();
            // The list mixes a real id, a number padded with spaces that matches no user, a
            // username, and an id from the other site. Only the first and third belong to the
            // named portal, so Users holds those two in input order and User is the last one
            // found.
            byName["Ids"] = $"{ada.UserID}, 999999 ,{bob.Username},{eve.UserID}";
            Run(byName, new[] { Action("Context.LoadUser", new { Id = "[Ids]", Portal = site.Portal.PortalName }) });
            var byId = new ActionContext();
            // The other site's numeric id selects it as the portal, so the username from the first
            // site is dropped.
            Run(byId, new[] { Action("Context.LoadUser", new { Id = eve.Username + "," + ada.Username, Portal = other.Id.ToString() }) });
            var onAll = new ActionContext();
            // Without a Portal setting every portal is searched, and an email and an id both
            // resolve, in input order.
            Run(onAll, new[] { Action("Context.LoadUser", new { Id = eve.Email + "," + ada.UserID }) });

            Assert.Equal(new[] { ada.UserID, bob.UserID }, byName.Users);
            Assert.Equal(bob.UserID, byName.User.UserID);
            Assert.Equal(new[] { eve.UserID }, byId.Users);
            Assert.Equal(new[] { eve.UserID, ada.UserID }, onAll.Users);
        }
    }
}

/*
 * Test the user management actions on fresh portals, checking users, roles and logs through the
 * platform controllers and mail through .eml files in the SMTP pickup folder. Exec initializes an
 * action with empty dictionaries and calls Execute directly. InRequest supplies an HttpContext on
 * the portal alias for actions that sign in or build links. The mail folder is shared by all
 * tests, so each mail is found by text unique to its test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using DotNetNuke.Abstractions.Logging;
using DotNetNuke.Common;
using DotNetNuke.Entities.Host;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.Log.EventLog;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using SelteRo.Common.Actions.UserManagement;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    /// <summary>
    /// Sign-in and account actions; all but UserLogin need a licence and are run from the action.
    /// </summary>
    public class UserManagementTests
    {
        internal static IActionResult Exec(IActionImpl action, ActionContext context)
        {
            // Init runs before Execute, with empty strings and settings.
            action.Init(new StringsDictionary(), new SettingsDictionary());
            return action.Execute(context);
        }

        /// <summary>
        /// A portal with an alias, whose pages and requests are on that host.
        /// </summary>
        internal static Site AliasedSite()
        {
            var site = new Site();
            // The alias is set on both the stored portal and this settings object, and it includes
            // the portal id so that it is unique.
            PortalController.Instance.GetPortal(site.Id).DefaultPortalAlias = site.Portal.DefaultPortalAlias = "portal" + site.Id + ".example";
            return site;
        }

        internal static void InRequest(Site site, Action run)
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://" + site.Portal.DefaultPortalAlias + "/", ""), new HttpResponse(new StringWriter()));
            try
            {
                run();
            }
            finally
            {
                // Cleared so that later tests run with no current request.
                HttpContext.Current = null;
            }
        }

        /// <summary>
        /// The mails holding the text, with base64 bodies decoded.
        /// </summary>
        private static string[] Mails(string text) => Directory.GetFiles(Host.Settings["SMTPPickupDirectory"], "*.eml").Select(Decoded).Where(m => m.Contains(text)).ToArray();

        private static string Decoded(string file)
        {
            var mail = File.ReadAllText(file);
            // The body starts four characters after the first blank line begins.
            var bodyStart = mail.IndexOf("\r\n\r\n") + 4;
            // Only base64 bodies are decoded, and the headers are kept as text so that the To and
            // Subject lines can be matched.
            return mail.Contains("Transfer-Encoding: base64\r\n") ? mail.Substring(0, bodyStart) + Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(bodyStart))) : mail;
        }

        [Theory]
        [InlineData("{0}", "secret-1", false, null)]
        [InlineData("{0}@example.com", "secret-1", true, null)]
        [InlineData("{0}", "secret-2", false, "Login failed: LOGIN_FAILURE.")]
        [InlineData("{0}@example.info", "secret-1", true, null)]
        public void UserLoginSignsInByUsernameOrEmailOrGivesTheLocalizedError(string login, string password, bool tryEmail, string error)
        {
            var site = new Site();
            var ada = site.User("ada");
            ada.Email = string.Format(login.Contains("@") ? login : "{0}@example.com", ada.Username);
            UserController.UpdateUser(site.Id, ada);
            var context = site.Context();

            var result = Run(context, new[] { Action("UserManagement.UserLogin", new { UsernameField = string.Format(login, ada.Username), PasswordField = password, TryEmailAsUsername = tryEmail }) });

            // A failed login returns an ErrorMessage with the localized error and leaves
            // context.User unset. A success sets the user and updates LastLoginDate.
            Assert.Equal(error, (result as ErrorMessage)?.Error);
            Assert.Equal(error == null ? ada.UserID : (int?)null, context.User?.UserID);
            Assert.Equal(error == null, site.Reload(ada).Membership.LastLoginDate > DateTime.Now.AddMinutes(-1));
        }

        [Theory]
        [InlineData(Globals.PortalRegistrationType.PrivateRegistration, false, "UserRegistrationPrivate")]
        [InlineData(Globals.PortalRegistrationType.PublicRegistration, true, "UserRegistrationPublic")]
        [InlineData(Globals.PortalRegistrationType.VerifiedRegistration, false, "UserRegistrationVerified")]
        public void UserRegistrationCreatesTheUserAsThePortalRegistersAndMailsThem(Globals.PortalRegistrationType type, bool approved, string message)
        {
            var site = AliasedSite();
            site.Portal.UserRegistration = (int)type;
            site.Portal.Email = "desk@example.com";
            var context = site.Context();
            context.Module = new ModuleInfo();
            var name = "nora" + Guid.NewGuid().ToString("N");

            Exec(new UserRegistration { UsernameField = name, EmailField = name + "@example.com", FirstName = "Nora", LastName = "Neu", RandomPass = true, SendDnnMail = true }, context);

            var nora = UserController.GetUserByName(site.Id, name);
            // The NewUserId and regrandompass tokens carry the new id and the generated password.
            Assert.Equal(nora.UserID.ToString(), context["NewUserId"].ToString());
            Assert.Equal(context["regrandompass"].ToString(), nora.Membership.Password);
            Assert.Equal("Nora Neu", nora.DisplayName);
            Assert.Equal(approved, nora.Membership.Approved);
            Assert.Contains("Subject: " + site.Portal.PortalName + ": " + message, Assert.Single(Mails("\nTo: " + nora.Email)));
            // RegisterWithEmail without an email field throws ArgumentException.
            var ex = Assert.Throws<ArgumentException>(() => Exec(new UserRegistration { RegisterWithEmail = true }, site.Context()));
            Assert.Contains("email field", ex.Message);
            var again = site.Context();
            again["username"] = name;
            again["password"] = "wrong-secret";
            IActionResult login = null;
            // With LoginIfExists, an existing email makes the action sign in with the username and
            // password tokens, so the wrong password yields a Login failed error.
            InRequest(site, () => login = Exec(new UserRegistration { EmailField = nora.Email, LoginIfExists = true }, again));
            Assert.StartsWith("Login failed: ", (login as ErrorMessage)?.Error);
        }

        [Fact]
        public void UserPasswordValidationChecksThePasswordOfUsersInTheChosenRoles()
        {
            var site = new Site();
            var ada = site.User("ada");
            var bob = site.User("bob");
            var editors = site.Role("Editors", ada);
            var readers = site.Role("Readers", bob);
            var context = site.Context();
            // Roles maps role ids to true where the user must belong to that role. The boolean
            // result is stored in Valid.
            object Check(UserInfo user, string password, bool filter)
            {
                var roles = new Dictionary<string, object> { [editors.RoleID.ToString()] = filter, [readers.RoleID.ToString()] = false };
                Exec(new UserPasswordValidation { Username = user?.Username ?? "nobody", Password = password, Roles = roles, OutputToken = "Valid" }, context);
                return ((ContextField)context["Valid"]).ValueObj;
            }

            Assert.Equal(true, Check(bob, "secret-1", false));
            Assert.Equal(false, Check(bob, "secret-2", false));
            // With Editors required, the correct password of a user outside Editors fails, while
            // an Editors member passes.
            Assert.Equal(false, Check(bob, "secret-1", true));
            Assert.Equal(true, Check(ada, "secret-1", true));
            // An unknown username gives false rather than an error.
            Assert.Equal(false, Check(null, "secret-1", false));
        }

        [Fact]
        public void UnlockUserUnlocksALockedOutUser()
        {
            var site = new Site();
            var ada = site.User("ada");
            ada.Membership.LockedOut = true;
            UserController.UpdateUser(site.Id, ada);
            var context = site.Context();

            // The user is found by email or by username. The token is true when a lock was lifted
            // and false when the user was not locked.
            Exec(new UnlockUser { UserIdentifier = ada.Email, ResultTokenName = "Unlocked" }, context);
            Assert.Equal("true", context["Unlocked"].ToString());
            Assert.False(site.Reload(ada).Membership.LockedOut);
            Exec(new UnlockUser { UserIdentifier = ada.Username, ResultTokenName = "Unlocked" }, context);
            Assert.Equal("false", context["Unlocked"].ToString());
            var ex = Assert.Throws<InternalException>(() => Exec(new UnlockUser { UserIdentifier = "nobody", ResultTokenName = "Unlocked" }, context));
            Assert.Contains("Could not find an user", ex.Message);
        }

        [Fact]
        public void ChangeUsernameRenamesTheUserThroughTheStoredProcedure()
        {
            var site = new Site();
            var ada = site.User("ada");
            var context = site.Context();
            context["Who"] = ada.Username;
            context["New"] = "countess" + site.Id;
            context["Blank"] = "";

            Exec(new ChangeUsername { UserIdentifier = "[Who]", NewUserName = "[New]" }, context);

            Assert.Equal(ada.UserID, UserController.GetUserByName(site.Id, "countess" + site.Id).UserID);
            Assert.Null(UserController.GetUserByName(site.Id, ada.Username));
            // Both identifiers are tokens, and a new name that resolves to empty is refused.
            var ex = Assert.Throws<InternalException>(() => Exec(new ChangeUsername { UserIdentifier = "[New]", NewUserName = "[Blank]" }, context));
            Assert.Equal("No new username provided.", ex.Message);
        }

        [Fact]
        public void SendResetPasswordMailsTheResetLinkAndLogsIt()
        {
            var site = AliasedSite();
            var admin = site.User("admin");
            var ada = site.User("ada");
            site.Portal.AdministratorId = admin.UserID;
            site.Portal.Email = "desk@example.com";
            var reset = site.Page("Reset");
            var context = site.Context(admin);
            var action = new SendResetPassword
            {
                IdentifierField = ada.Email,
                ResetPasswordPage = reset.TabID.ToString(),
                TemplateSource = eEmailTemplateType.Custom,
                TemplateSubject = "Reset for [User:DisplayName]",
                TemplateBody = "Hello [User:Username], go to [PasswordResetUri]"
            };

            // The reset link is built from the request on the portal alias that InRequest
            // supplies.
            InRequest(site, () => Exec(action, context));
            var ex = Assert.Throws<InternalException>(() => InRequest(site, () => Exec(new SendResetPassword { IdentifierField = "nobody" }, context)));

            // The expected link joins the alias, the page name, the tabid and the user's new reset
            // token.
            var link = $"http://{site.Portal.DefaultPortalAlias}/Reset/tabid/{reset.TabID}/resetToken/{site.Reload(ada).PasswordResetToken}";
            var mail = Assert.Single(Mails(link));
            Assert.Contains($"\nTo: \"ada\" <{ada.Email}>", mail);
            Assert.Contains("Subject: Reset for ada", mail);
            Assert.Contains($"Hello {ada.Username}, go to {link}", mail);
            // Sending the mail leaves the acting user unchanged.
            Assert.Equal(admin.UserID, context.User.UserID);
            Assert.Equal("Could not find user: nobody", ex.Message);
            // The exception carries a technical Message and a separate UserMessage.
            Assert.Equal("Failed to send the reset password email.", ex.UserMessage);
            var logs = new LogController().GetLogs(site.Id).Cast<LogInfo>().Select(l => l.LogTypeKey + " " + l.LogUserName);
            // The success and the failure are logged in that order, each with the username
            // involved.
            Assert.Equal(new[] { EventLogType.PASSWORD_SENT_SUCCESS + " " + ada.Username, EventLogType.PASSWORD_SENT_FAILURE + " nobody" }, logs);

            var bob = site.User("bob");
            InRequest(site, () => Exec(new SendResetPassword { IdentifierField = bob.Email, ResetPasswordPage = reset.TabID.ToString() }, context));
            var bobMail = Assert.Single(Mails($"resetToken/{site.Reload(bob).PasswordResetToken}"));
            // Without template settings, the default subject is used.
            Assert.Contains("Subject: Reset your password", bobMail);
            foreach (var page in new[] { "", "/" })
            {
                // An empty page and a page of only a slash are both refused as not selected.
                ex = Assert.Throws<InternalException>(() => InRequest(site, () => Exec(new SendResetPassword { IdentifierField = bob.Email, ResetPasswordPage = page }, context)));
                Assert.Equal("The reset password page was not selected in the Send Reset Password action.", ex.Message);
            }
        }
    }
}

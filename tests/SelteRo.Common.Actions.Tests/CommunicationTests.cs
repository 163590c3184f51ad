/*
 * Tests the SendEmail and SendDnnMessage actions. Email is written as .eml files into the SMTP
 * pickup folder named by a host setting, so tests read messages back from disk. Mail stamps every
 * subject with a per-test tag, and Mails returns only files containing it, which keeps other
 * tests' output in the shared folder out of the counts. PortalFile writes a real file under a
 * portal's docs folder so actions can attach it by FileId. DNN messages are looked up in
 * MessagingController.Messages by the id the action stores in a token.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DotNetNuke.Common;
using DotNetNuke.Entities.Host;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Services.Social.Messaging;
using PlantAnApp.Exceptions;
using Newtonsoft.Json.Linq;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    /// <summary>
    /// Mail goes to the pickup folder of the host setting, one .eml file each; each test finds its
    /// own by a tag in the subject.
    /// </summary>
    public class CommunicationTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own tag.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Subject, Format and Body are written after converting the settings, so they override
        /// anything the caller passed. The subject's [User:DisplayName] is resolved per recipient.
        /// </summary>
        private object Mail(object settings, string format = "html", string body = "<p>Hello</p>")
        {
            var all = JObject.FromObject(settings);
            all["Subject"] = "Hi [User:DisplayName] " + tag;
            all["Format"] = format;
            all["Body"] = body;
            return Action("Communications.SendEmail", all);
        }

        /// <summary>
        /// Reads every .eml in the folder and keeps those containing this test's tag. Counts
        /// against it therefore see only mail sent by the current test.
        /// </summary>
        private string[] Mails() => Directory.GetFiles(Host.Settings["SMTPPickupDirectory"], "*.eml").Select(File.ReadAllText).Where(m => m.Contains(tag)).ToArray();

        private static IFileInfo PortalFile(int portalId, string text)
        {
            // The path is Portals/{portalId}/docs/report.txt under the application root. A second
            // call for the same portal overwrites the file.
            var path = Path.Combine(Globals.ApplicationMapPath, "Portals", portalId.ToString(), "docs", "report.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return FileManager.Instance.GetFile(path);
        }

        /// <summary>
        /// Matches how the attachment text appears in the .eml as long as the text is ASCII.
        /// </summary>
        private static string Base64(string text) => Convert.ToBase64String(Encoding.ASCII.GetBytes(text));

        /// <summary>
        /// {0} is the recipient's display name. An html body is kept in the html part and stripped
        /// of tags in the plain part. In a text body a newline becomes CRLF in plain and &lt;br
        /// /&gt; in html. Non-ASCII text is expected as quoted-printable escapes in both parts.
        /// </summary>
        [Theory]
        [InlineData("html", "<p>Hello <b>[User:DisplayName]</b></p>", "Hello {0}", "<p>Hello <b>{0}</b></p>")]
        [InlineData("text", "Hello [User:DisplayName]\nBye", "Hello {0}\r\nBye", "Hello {0}<br />Bye")]
        [InlineData("text", "Привет [User:DisplayName], 你好", "=D0=9F=D1=80=D0=B8=D0=B2=D0=B5=D1=82 {0}, =E4=BD=A0=E5=A5=BD", "=D0=9F=D1=80=D0=B8=D0=B2=D0=B5=D1=82 {0}, =E4=BD=A0=E5=A5=BD")]
        public void SendEmailMailsEachListedUserAndTheRecipientsWithAttachments(string format, string body, string plain, string html)
        {
            var site = new Site();
            var ada = site.User("ada");
            var bob = site.User("bob");
            var file = PortalFile(site.Id, "report " + site.Id);
            var context = site.Context(ada, ada, bob);
            // FileField1 "Scan" points at these two tokens, which supply the base64 content and
            // the file name of an extra attachment.
            context["Scan:Base64"] = Base64("scanned");
            context["Scan:FileNameAndExtension"] = "scan.txt";

            Run(context, new[] { Mail(new { From = "desk@example.com", ToAllUsers = true, To = "boss@example.com", Cc = "cc@example.com", Bcc = "audit@example.com", PortalFiles = new[] { new { Value = file.FileId } }, FileField1 = "Scan" }, format, body) });

            var mails = Mails();
            // One mail goes to each of ada, bob and boss. The To address gets the context user's
            // name in its subject, Cc appears on every mail, and the Bcc address appears in no
            // header.
            Assert.Equal(3, mails.Length);
            foreach (var (to, name) in new[] { (ada.Email, "ada"), (bob.Email, "bob"), ("boss@example.com", "ada") })
            {
                // Matching from the newline through CRLF pins the whole To header line, so a To of
                // "ada" cannot match inside another header or address.
                var mail = Assert.Single(mails, m => m.Contains("\nTo: " + to + "\r\n"));
                Assert.Contains("From: desk@example.com\r\n", mail);
                Assert.Contains("Cc: cc@example.com\r\n", mail);
                Assert.Contains("Subject: Hi " + name + " " + tag, mail);
                Assert.Contains("text/plain; charset=utf-8\r\ncontent-transfer-encoding: quoted-printable\r\n\r\n" + string.Format(plain, name) + "\r\n", mail);
                Assert.Contains("text/html; charset=utf-8\r\ncontent-transfer-encoding: quoted-printable\r\n\r\n" + string.Format(html, name) + "\r\n", mail);
                Assert.Contains("filename=report.txt\r\n\r\n" + Base64("report " + site.Id), mail);
                Assert.Contains("filename=scan.txt\r\n\r\n" + Base64("scanned"), mail);
                Assert.DoesNotContain("audit@", mail);
            }
        }

        [Fact]
        public void SendEmailWithoutDestinationRunsOnErrorOrThrows()
        {
            var site = new Site();
            var context = site.Context(site.User("ada"));
            // Without To, Cc or Bcc the send fails with a plain Exception.
            var ex = Assert.Throws<Exception>(() => Run(context, new[] { Mail(new { From = "desk@example.com" }) }));
            Assert.Equal("Mail cannot be sent. You must provide at least one destination email (To, CC or BCC)", ex.Message);

            // With the error-ignoring flag and OnError actions, Run does not throw. The OnError
            // list runs and the exception is kept as CurrentException.
            Run(context, new[] { Mail(new { From = "desk@example.com", IgnoreErros = true, OnError = new[] { Action("Code.ApplyTokens", new { Tokens = new { Handled = "yes" } }) } }) });
            Assert.Equal("yes", context["Handled"].ToString());
            Assert.Same(ex.GetType(), context.CurrentException.GetType());

            // A Bcc alone counts as a destination, and the mail goes out with an empty To header.
            Run(context, new[] { Mail(new { From = "desk@example.com", Bcc = "audit@example.com" }) });
            Assert.Contains("\nTo: \r\n", Assert.Single(Mails()));
        }

        [Theory]
        [InlineData("a@example.com;; b@example.com , c@example.com", "To: a@example.com, b@example.com, c@example.com\r\n", null)]
        [InlineData("Ada <a@example.com>", "To: \"Ada\" <a@example.com>\r\n", null)]
        [InlineData("a@example.com; not an address", null, "Failed to parse email address not an address.")]
        public void SendEmailSplitsAndParsesTheAddresses(string to, string header, string error)
        {
            var ex = Record.Exception(() => Run(new Site().Context(), new[] { Mail(new { From = "desk@example.com", To = to }) }));

            Assert.Equal(error, ex?.Message);
            Assert.Equal(header == null ? 0 : 1, Mails().Count(m => m.Contains(header)));
        }

        [Theory]
        [InlineData("desk@example.com", "portal@example.com", "host@example.com", true, "desk@example.com")]
        [InlineData("", "portal@example.com", "host@example.com", true, "portal@example.com")]
        [InlineData("", "", "host@example.com", true, "host@example.com")]
        [InlineData("", "portal@example.com", "host@example.com", false, "host@example.com")]
        [InlineData("", "", "", true, null)]
        public void SendEmailFallsBackToThePortalThenTheHostEmail(string from, string portalEmail, string hostEmail, bool onPortal, string sender)
        {
            var site = new Site();
            site.Portal.Email = portalEmail;
            // Host.Settings is shared across tests, so each case sets HostEmail explicitly.
            Host.Settings["HostEmail"] = hostEmail;
            var context = onPortal ? site.Context() : new PlantAnApp.Lib.Helpers.Types.ActionContext();

            var ex = Record.Exception(() => Run(context, new[] { Mail(new { From = from, To = "to@example.com" }) }));

            Assert.Equal(sender == null ? "From email could not be found!" : null, ex?.Message);
            Assert.Equal(sender == null ? 0 : 1, Mails().Count(m => m.Contains("\nFrom: " + sender + "\r\n")));
        }

        [Fact]
        public void SendEmailRefusesAPortalFileOfAnotherPortal()
        {
            // The file is created under a portal of an earlier site, then sent from a new site's
            // context.
            var file = PortalFile(new Site().Id, "secret");
            var site = new Site();

            var ex = Assert.Throws<Exception>(() => Run(site.Context(), new[] { Mail(new { From = "desk@example.com", To = "to@example.com", PortalFiles = new[] { new { Value = file.FileId } } }) }));

            Assert.Equal("Access denied to file report.txt because it belongs to a different portal.", ex.Message);
            // The access check fails before any mail is written.
            Assert.Empty(Mails());
        }

        [Fact]
        public void SendDnnMessageSendsToUsersAndRoleMembersWithTheFile()
        {
            var site = new Site();
            var ada = site.User("ada");
            var bob = site.User("bob");
            var cy = site.User("cy");
            site.Role("Staff", bob, cy);
            var file = PortalFile(site.Id, "report");
            var context = site.Context(ada);
            context["Upload:FileId"] = "docs/report.txt";
            context["Who"] = "Bob";

            // Recipients are the To user plus every member of the Staff role, and the sender is
            // the context user. FileField "Upload" reads Upload:FileId, here a portal-relative
            // path resolved to the file's id. The new message id is stored in MsgId.
            Run(context, new[] { Action("Communications.SendDnnMessage", new { To = ada.Username, ToRoles = "Staff", Subject = "Hi [Who]", Body = "Report for [Who]", FileField = "Upload", PortalFiles = new object[0], MessageIDTokenName = "MsgId" }) });

            var message = MessagingController.Messages[(int)context["MsgId"].ValueObj()];
            Assert.Equal(("Hi Bob", "Report for Bob", ada.UserID), (message.Subject, message.Body, message.SenderUserID));
            // Recipient ids are sorted before comparing.
            Assert.Equal(new[] { ada.UserID, bob.UserID, cy.UserID }, message.RecipientUserIDs.OrderBy(id => id));
            Assert.Equal(new[] { file.FileId }, message.FileIDs);

            // A fresh context has no Upload tokens, so naming that field fails with
            // InternalException.
            var ex = Assert.Throws<InternalException>(() => Run(site.Context(ada), new[] { Action("Communications.SendDnnMessage", new { To = ada.Username, Subject = "Hi", FileField = "Upload", PortalFiles = new object[0] }) }));
            Assert.Equal("The was no single or multi file upload FileID tokens available.", ex.Message);
            // With IgnoreErrors a missing file field yields a null result instead of an exception.
            Assert.Null(Run(context, new[] { Action("Communications.SendDnnMessage", new { To = ada.Username, Subject = "Hi", FileField = "Gone", PortalFiles = new object[0], IgnoreErrors = true }) }));

            // Without FileField or PortalFiles the message carries no files.
            Run(context, new[] { Action("Communications.SendDnnMessage", new { To = ada.Username, Subject = "No files", MessageIDTokenName = "MsgId" }) });
            message = MessagingController.Messages[(int)context["MsgId"].ValueObj()];
            Assert.Equal(("No files", 0), (message.Subject, message.FileIDs.Count));
        }
    }
}

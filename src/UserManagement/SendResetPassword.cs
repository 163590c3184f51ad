/*
 * Sends a password-reset email to one user of the current portal, as a feature-locked action
 * limited to the Users feature. Execute validates its inputs in a fixed order: user, user email,
 * reset page, portal alias, reset URI, sender address and site administrator. Any failed check
 * goes through ThrowException, which writes a PASSWORD_SENT_FAILURE event-log entry and then
 * throws, so each later step can rely on the earlier values being present. The subject and body
 * come from global localization resources or from the action's own template parameters. Tokens are
 * resolved with the target user swapped into the context, and the message is sent over SMTP using
 * the portal's mail authentication.
 */
using SelteRo.Common.Extensions;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.PlantAnApp;
using DotNetNuke.Abstractions.Logging;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.Log.EventLog;
using DotNetNuke.Services.Localization;
using PlantAnApp.Abstractions;
using PlantAnApp.Exceptions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using PlantAnApp.Lib.Helpers.Types;
using System;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Web;

namespace SelteRo.Common.Actions.UserManagement
{
	public class SendResetPassword : SelteRo.Common2.EntryPoint.InjectableFeatureLock, IActionImpl
	{
		public override Feature GetFeature(object actionInfo) => FeatureFlags.Users;

		[IoCService]
		protected IUserService UserService { get; set; }

		[IoCService]
		protected IMailService MailService { get; set; }

		[IoCService]
		protected IPlantAnAppIntegration PlantAnAppIntegration { get; set; }

		/// <summary>
		/// Looked up on the current portal through UserService.FindOnPortal; the value is
		/// token-resolved before Execute runs.
		/// </summary>
		[ActionParameter(ApplyTokens = true, IsRequired = true)]
		public string IdentifierField { get; set; }

		/// <summary>
		/// When true, the page id from the integration service is used and ResetPasswordPage is
		/// ignored.
		/// </summary>
		[ActionParameter]
		public bool UseConfiguredResetPasswordPage { get; set; }

		[ActionParameter(ApplyTokens = true)]
		public string ResetPasswordPage { get; set; }

		[ActionParameter(ApplyTokens = true)]
		public string SenderEmail { get; set; }

		[ActionParameter(ApplyTokens = true)]
		public eEmailTemplateType TemplateSource { get; set; }

		/// <summary>
		/// Tokens are not applied at binding time; GetTemplateSubject and GetTemplateBody apply
		/// them later, while the recipient is the context user.
		/// </summary>
		[ActionParameter(ApplyTokens = false)]
		public string TemplateSubject { get; set; }

		[ActionParameter(ApplyTokens = false)]
		public string TemplateBody { get; set; }

		[ActionParameter(ApplyTokens = true)]
		public bool HTMLBody { get; set; }

		/// <summary>
		/// Resource keys read from the global resource file when TemplateSource is Default.
		/// </summary>
		const string EmailTemplateSubject = "EMAIL_PASSWORD_REMINDER_SUBJECT.Text";
		const string EmailTemplateBody = "EMAIL_PASSWORD_REMINDER_BODY.Text";

		public void Init(StringsDictionary settings, SettingsDictionary parameters)
		{
		}

		public IActionResult Execute(ActionContext context)
		{
			var portal = context.PortalSettings ?? throw new Exception("No portal available in the execution context.");

			var user = UserService.FindOnPortal(IdentifierField, portal.PortalId);
			if (user == null) {
				ThrowException(portal, -1, IdentifierField, "Could not find user: " + IdentifierField);
			}

			if (string.IsNullOrWhiteSpace(user.Email)) {
				ThrowException(portal, user.UserID, user.Username, "Could not send mail to: " + IdentifierField);
			}

			// Returns null for an empty page setting or for no matching tab; both cases end here
			// with a failure log and an exception.
			var resetPasswordTab = GetResetPasswordTab(portal);
			if (resetPasswordTab == null) {
				ThrowException(portal, user.UserID, user.Username, "The reset password page was not selected in the Send Reset Password action.");
			}

			var alias = portal.GetPortalAlias()?.HttpAlias;
			if (string.IsNullOrWhiteSpace(alias)) {
				ThrowException(portal, user.UserID, user.Username, "Could not retrieve portal alias.");
			}

			Uri resetPasswordUri = null;

			try {
				// Any exception from generating the URI is logged as a failure and rethrown
				// wrapped, with its message kept as the admin message.
				resetPasswordUri = UserService.GeneratePasswordResetUri(user, resetPasswordTab, portal);
			}
			catch (Exception e) {
				ThrowException(portal, user.UserID, user.Username, e);
			}

			// An explicit SenderEmail wins; otherwise the portal's configured email is used.
			var senderEmail = string.IsNullOrWhiteSpace(SenderEmail) ? portal.Email : SenderEmail;
			if (string.IsNullOrWhiteSpace(senderEmail)) {
				ThrowException(portal, user.UserID, user.Username, "Sender Email parameter was not set and no email is set in the Site Settings. This can be done by selecting the Site Administrator (Advanced Settings > Security Settings)");
			}

			// This check runs even when SenderEmail is given, so a portal with no administrator
			// account always fails here.
			var senderUser = UserController.GetUserById(portal.PortalId, portal.AdministratorId);
			if (senderUser == null) {
				ThrowException(portal, user.UserID, user.Username, "No Site Administrator set in the Site Settings. This can be done by going to: Site Settings > Advanced Settings > Security Settings");
			}

			// The administrator's display name is shown only when the portal email is the sender;
			// an explicit SenderEmail is sent with an empty display name.
			var senderDisplayName = string.IsNullOrWhiteSpace(SenderEmail) ? (senderUser.DisplayName ?? "") : "";

			// The recipient temporarily becomes the context user so that user tokens in the
			// subject and body resolve to the person being emailed; the original user is restored
			// before the message is built.
			var oldUser = context.User;
			context.User = user;
			var subject = GetTemplateSubject();
			subject = context.ApplyAllTokens(subject);
			var body = GetTemplateBody(context, resetPasswordUri);

			context.User = oldUser;
			var mail = new MailMessage
			{
				IsBodyHtml = HTMLBody,
				Priority = MailPriority.High,
				Subject = subject,
				Body = body,
				From = new MailAddress(senderEmail, senderDisplayName),
				SubjectEncoding = Encoding.UTF8,
				BodyEncoding = Encoding.UTF8
			};

			mail.To.Add(new MailAddress(user.Email, user.DisplayName));

			var smtp = new SmtpClient();

			try {
				// Exceptions from authentication or Send propagate without a failure log entry;
				// the finally block only disposes the client, and the success entry is written
				// only after Send returns.
				MailService.Authenticate(smtp, portal?.PortalId);

				// 60 * 1000 milliseconds gives a 60-second send timeout.
				smtp.Timeout = 60 * 1000;
				smtp.Send(mail);

				AddLog(portal, user.UserID, user.Username, EventLogType.PASSWORD_SENT_SUCCESS);
			}
			finally {
				smtp.Dispose();
			}

			return null;
		}

		/// <summary>
		/// Chooses the reset page in three ways: the configured id, a numeric ResetPasswordPage
		/// read as a tab id, or a URL matched against the portal's tabs. For example,
		/// "\reset-password\" normalizes to "/reset-password" and matches a tab whose FullUrl,
		/// without its trailing slash, ends with that text in any letter case. It also matches a
		/// tab whose current URL for the portal culture equals it exactly. A value of "/"
		/// normalizes to empty and yields null.
		/// </summary>
		private DotNetNuke.Entities.Tabs.TabInfo GetResetPasswordTab(DotNetNuke.Abstractions.Portals.IPortalSettings portal)
		{
			if (UseConfiguredResetPasswordPage) {
				var resetPasswordPageId = PlantAnAppIntegration.GetResetPasswordTabId();
				return TabController.Instance.GetTab(resetPasswordPageId, portal.PortalId, false);
			}
			if (int.TryParse(ResetPasswordPage, out var resetPasswordTabId)) {
				return TabController.Instance.GetTab(resetPasswordTabId, portal.PortalId, false);
			}

			var normalizedResetPasswordPageUrl = ResetPasswordPage.Replace('\\', '/').TrimEnd('/');
			if (normalizedResetPasswordPageUrl == "") {
				return null;
			}
			return TabController.Instance.GetTabsByPortal(portal.PortalId).Values.FirstOrDefault(tabInfo =>
			{
				if (tabInfo.FullUrl.TrimEnd('/').EndsWith(normalizedResetPasswordPageUrl, StringComparison.OrdinalIgnoreCase)) {
					return true;
				}

				var currentUrl = tabInfo.GetCurrentUrl(portal.CultureCode);
				if (currentUrl != null && currentUrl.Equals(normalizedResetPasswordPageUrl, StringComparison.OrdinalIgnoreCase)) {
					return true;
				}

				return false;
			});
		}

		private string GetTemplateSubject()
		{
			if (TemplateSource == eEmailTemplateType.Default) {
				return Localization.GetString(EmailTemplateSubject, Localization.GlobalResourceFile);
			}

			return TemplateSubject;
		}

		private string GetTemplateBody(ActionContext context, Uri resetUri)
		{
			var body = "";
			if (TemplateSource == eEmailTemplateType.Default) {
				body = Localization.GetString(EmailTemplateBody, Localization.GlobalResourceFile);
			}
			else {
				body = TemplateBody;
			}

			// The service receives the body, the URI and a pattern for the literal
			// [PasswordResetUri] token.
			body = UserService.PatchResetPasswordEmailTemplate(body, resetUri, new[] { @"(\[PasswordResetUri\])" });

			body = context.ApplyAllTokens(body);
			// Any [PasswordResetUri] still present after token resolution becomes the absolute
			// URI, so the URI text itself is never passed through ApplyAllTokens.
			body = body.Replace("[PasswordResetUri]", resetUri.AbsoluteUri);

			return body;
		}

		/// <summary>
		/// Never returns. The admin message carries the detail, and the end-user message stays
		/// generic.
		/// </summary>
		private void ThrowException(DotNetNuke.Abstractions.Portals.IPortalSettings portalSettings, int userId, string userName, string adminMessage)
		{
			AddLog(portalSettings, userId, userName, EventLogType.PASSWORD_SENT_FAILURE);

			throw new InternalException(adminMessage: adminMessage, message: "Failed to send the reset password email.");
		}

		private void ThrowException(DotNetNuke.Abstractions.Portals.IPortalSettings portalSettings, int userId, string userName, Exception innerException)
		{
			AddLog(portalSettings, userId, userName, EventLogType.PASSWORD_SENT_FAILURE);

			throw new InternalException(innerException.Message, "Failed to send the reset password email.", innerException);
		}

		/// <summary>
		/// Records the portal, user and event type, plus the client IP from HttpContext.Current, so
		/// it must run within a web request.
		/// </summary>
		private void AddLog(DotNetNuke.Abstractions.Portals.IPortalSettings portalSettings, int userId, string userName, EventLogType type)
		{
			var objEventLogInfo = new LogInfo
			{
				LogPortalName = portalSettings.PortalName,
				LogUserName = userName
			};
			objEventLogInfo.LogPortalId = portalSettings.PortalId;
			objEventLogInfo.LogUserId = userId;
			objEventLogInfo.LogTypeKey = type.ToString();

			objEventLogInfo.AddProperty("IP", HttpContext.Current.Request.UserHostAddress);

			var objEventLog = new LogController();
			objEventLog.AddLog(objEventLogInfo);
		}
	}
}

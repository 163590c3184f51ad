/*
 * Logs a user in during an action run, taking the username and password from the action parameters
 * or, when those are empty, from form values in the context. The login goes through the platform
 * user controller with a persistent cookie. If it fails, email fallback is on and the name looks
 * like an email, users with that email are looked up and each real username is validated with the
 * same password. On success the user is put on the context; on failure a localized error carrying
 * the login status is returned.
 */
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Membership;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelteRo.Common.Actions.UserManagement;

public class UserLogin : IoCInjectable, IActionImpl
{
	[IoCService]
	private IUserService UserService { get; set; }

	[IoCService]
	private ILocalizationService localizationService
    {
		get; set;
    }

	[ActionParameter(ApplyTokens=true, Scope = eActionParameterScope.Both)]
	public string UsernameField { get; set; }

	[ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.Both)]
	public string PasswordField { get; set; }

	[ActionParameter(Scope = eActionParameterScope.Both)]
	public bool TryEmailAsUsername { get; set; }

	public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
	{
	}
	public IActionResult Execute(ActionContext context)
	{
		// An explicit parameter wins; an empty one falls back to searching the context fields.
		string username = string.IsNullOrEmpty(UsernameField) ? GetUsernameInFields(context) : UsernameField;
		string password = string.IsNullOrEmpty(PasswordField) ? GetPasswordInFields(context) : PasswordField;

		var portal = context.Portal;
		// The context portal is preferred, and the current request's portal settings are the
		// fallback.
		if (portal == null)
			portal = PortalSettings.Current;

		// The status is passed by ref and updated by the login call; the email fallback below runs
		// only when it still reads LOGIN_FAILURE.
		var loginStatus = UserLoginStatus.LOGIN_FAILURE;
		var user = LoginUser(username, password, portal, ref loginStatus);

		// Login Failed, maybe they're using an email as a username? DS-5817
		if (IsEmailFormat(username) && loginStatus == UserLoginStatus.LOGIN_FAILURE && TryEmailAsUsername)
		{
			// Looks like an email, search for matching username

			int totalRec = 0;
			// Asks for the first page of up to five users with this email; totalRec receives the
			// overall count, so zero matches returns the failure message at once.
			var results = UserController.GetUsersByEmail(portal.PortalId, username, 0, 5, ref totalRec);
			if (totalRec == 0)
			{
				return new ErrorMessage()
				{
					Error = string.Format(localizationService.Localize("Errors.LoginFailed.Text", "~/DesktopModules/SelteRo/Common/App_LocalResources/ElveZa.Common.resx", context.PortalSettings, null), loginStatus.ToString())
				};
            }
			// When several users share the email, the list is reversed so candidates are tried in
			// the opposite order from the lookup.
			if (results.Count > 1)
				results.Reverse();

			// ValidateUser checks each candidate's real username with the given password and
			// updates loginStatus; the first non-null result wins, and LINQ stops validating once
			// it is found.
			var matchedUser = results
				.Cast<UserInfo>()
				.Select(user => UserController.ValidateUser(
					portal.PortalId,
					user.Username, // username
					password,
					"", // verificationCode
					portal.PortalName,
					this.UserService.CurrentUserIp,
					ref loginStatus))
				.Where(user => user != null)
				.FirstOrDefault();

			if (matchedUser != null)
			{
				// The matched user is logged in through the same path as the first attempt,
				// including the persistent cookie.
				LoginUser(matchedUser.Username, password, portal, ref loginStatus); // relogin
				context.User = matchedUser;
				return null;
			}
		}

		// An error is returned only when no valid user came back and the status is neither plain
		// success nor superuser success.
		if ((user == null || user.UserID <= 0) &&
		   (loginStatus != global::DotNetNuke.Security.Membership.UserLoginStatus.LOGIN_SUCCESS &&
			loginStatus != global::DotNetNuke.Security.Membership.UserLoginStatus.LOGIN_SUPERUSER)
			)
		{
			return new ErrorMessage()
			{
				Error = string.Format(localizationService.Localize("Errors.LoginFailed.Text", "~/DesktopModules/SelteRo/Common/App_LocalResources/ElveZa.Common.resx", context.PortalSettings, null), loginStatus.ToString())
			};
		}

		context.User = user;

		return null;
	}

	/// <summary>
	/// Lookup order: when the registration flag is present, the email field type and then the
	/// 'email' value; then the username field type and the 'username' value; and with email
	/// fallback on, the email sources again. The result is never null, only possibly empty.
	/// </summary>
	private string GetUsernameInFields(ActionContext context)
	{
		string username = null;

		// The registration action sets this key when it registers with email, so a login chained
		// after it picks up the email it used.
		if (context.DataStore.ContainsKey("UserRegistrationAction_RegisterWithEmail"))
		{
			username = context.GetValueByFieldType("open-email");
			if (string.IsNullOrEmpty(username))
				username = context["email"]?.ToString() ?? "";
		}

		if (string.IsNullOrEmpty(username))
		{
			username = context.GetValueByFieldType("open-username");
		}
		if (string.IsNullOrEmpty(username))
			username = context["username"]?.ToString() ?? "";

		// Fallback to email (DS-5817)
		if (TryEmailAsUsername)
		{
			if (string.IsNullOrEmpty(username))
				username = context.GetValueByFieldType("open-email");
			if (string.IsNullOrEmpty(username))
				username = context["email"]?.ToString() ?? "";
		}

		return username;
	}

	/// <summary>
	/// Prefers the generated password that registration stores under 'regrandompass', then the
	/// confirm and plain password field types, then the raw 'password-confirm' and 'password'
	/// values; the result is never null.
	/// </summary>
	private string GetPasswordInFields(ActionContext context)
	{
		string password = context["regrandompass"]?.ToString() ?? "";

		if (string.IsNullOrEmpty(password))
			password = context.GetValueByFieldType("open-password-confirm");
		if (string.IsNullOrEmpty(password))
			password = context.GetValueByFieldType("open-password");
		if (string.IsNullOrEmpty(password))
			password = context["password-confirm"]?.ToString() ?? "";
		if (string.IsNullOrEmpty(password))
			password = context["password"]?.ToString() ?? "";

		return password;
	}

	private UserInfo LoginUser(string username, string password, PortalSettings portal, ref UserLoginStatus loginStatus)
	{
		return UserController.UserLogin(
			portal.PortalId,
			username,
			password,
			"", // verificationCode
			portal.PortalName, // portalName
			UserService.CurrentUserIp, // ip
			ref loginStatus, //loginStatus
			true); // createPersistentCookie
	}

	private bool IsEmailFormat(string username)
	{
		var regex = new Regex(@"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$");
		return regex.Match(username).Success;
	}
}

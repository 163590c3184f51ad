/*
 * Creates a new portal user from action parameters and context form fields. It resolves the
 * portal, builds the name, email and username, and can hand off to the login action when that
 * username already exists. The approval flag and notification mail type come from the
 * authorization setting or the portal's registration mode. The password is explicit, generated or
 * read from fields, and the user service creates the account. The user, its id and an
 * email-registration flag are then left in the context for later actions such as login.
 */
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using PlantAnApp.Lib.Helpers.Types;
using System;
using System.Collections.Generic;

namespace SelteRo.Common.Actions.UserManagement;

public class UserRegistration : InjectableFeatureLock, IActionImpl
{
    public override PlantAnApp.Licensing.Model.Feature GetFeature(object actionInfo)
    {
        return PlantAnApp.Licensing.FeatureFlags.Users;
    }

    [IoCService]
    public IGlobalsService GlobalsService { get; set; }

    [IoCService]
    public IUserService UserService { get; set; }

    [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.Both)]
	public string UsernameField { get; set; }

	[ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.Both)]
	public string PasswordField { get; set; }

	[ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.Both)]
	public string EmailField { get; set; }

	[ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.Both)]
	public string FirstName { get; set; }

	[ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.Both)]
	public string LastName { get; set; }

	[ActionParameter(Scope = eActionParameterScope.Both)]
    public bool RegisterWithEmail { get; set; }

	[ActionParameter(Scope = eActionParameterScope.Both)]
	public bool RandomPass { get; set; }

	[ActionParameter(Scope = eActionParameterScope.Both)]
	public bool SendDnnMail { get; set; }

	[ActionParameter(Scope = eActionParameterScope.Both)]
	public bool LoginIfExists { get; set; }

	[ActionParameter(Scope = eActionParameterScope.Both)]
    public string Authorization { get; set; }

	public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
	{
	}
	public IActionResult Execute(ActionContext context)
    {
		// Portal settings fall back from the context to the current request and then to the portal
		// controller's current settings.
		var portalSettings = context.Portal;
		if (portalSettings == null)
			portalSettings = PortalSettings.Current;
		if (portalSettings == null)
			portalSettings = ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentPortalSettings();

		UserInfo newUser = ComputeUserProfile(context, portalSettings);

		// With LoginIfExists set, an existing username turns this run into a fresh login action
		// that reads the same context, and no account is created.
		if(LoginIfExists && CheckUserExists(newUser.Username))
        {
			// Attempt login instead
			return new UserLogin().Execute(context);
        }

		// Runs before creation because it also sets the new user's approval flag.
		var messageDnnType = GetDnnMessageType(newUser, portalSettings);

		// PasswordField holds the password value itself after token replacement; it is used only
		// when non-empty and random passwords are off.
		bool usePassword = !string.IsNullOrEmpty(PasswordField)
			&& !RandomPass;

		newUser.Membership.Password = usePassword
			? PasswordField
			: GetPassword(context);

		UserService.CreateUser(
			ref newUser, 
			RegisterWithEmail);

		// Mail is sent only when the action runs inside a module.
		if (SendDnnMail && context.Module != null)
		{
			// Dnn messaging
			DotNetNuke.Services.Mail.Mail.SendMail(newUser, messageDnnType, portalSettings);
		}

		context.User = newUser;

		// hack: store the new user id as an easy to retrieve token
		// we do this because this token can be stored in the form and retrieved on parent actions
		context["NewUserId"] = newUser.UserID.ToString();

		// For easier debugging later in the User Login Action to test if the user is being logged in the same action
		// or through the user login action
		string _RegisterWithEmailKey = "UserRegistrationAction_RegisterWithEmail";

		// Removing the key when email registration is off stops a leftover flag from making the
		// login action read the email field.
		if (RegisterWithEmail)
			context[_RegisterWithEmailKey] = true;
		else
			context.DataStore.Remove(_RegisterWithEmailKey);
		return null;
	}

    /// <summary>
    /// Checks the portal controller's current settings, not the context portal; an empty name
    /// throws, and only a positive user id counts as existing.
    /// </summary>
    private bool CheckUserExists(string username)
    {
        if (string.IsNullOrEmpty(username))
			throw new ArgumentException("Invalid username!");

		var user = UserController.GetUserByName(
			ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentSettings().PortalId,
			username);

		return user != null && user.UserID > 0;
    }

    private DotNetNuke.Services.Mail.MessageType GetDnnMessageType(UserInfo newUser, PortalSettings portal)
    {
		// An explicit Authorization value overrides the portal: Authorize approves with the public
		// mail, and NoAuthorize leaves the user unapproved with the verified mail. Any other value
		// falls through to the portal's registration type.
		switch (Authorization)
        {
			case UserRegistrationTypes.Authorize:
				newUser.Membership.Approved = true;
				return DotNetNuke.Services.Mail.MessageType.UserRegistrationPublic;

			case UserRegistrationTypes.NoAuthorize:
				newUser.Membership.Approved = false;
				return global::DotNetNuke.Services.Mail.MessageType.UserRegistrationVerified;
		}


		// Without a portal the mode defaults to public. Private and verified leave the user
		// unapproved and public approves; an unknown mode leaves the user unapproved but still
		// uses the public message type.
		switch (portal?.UserRegistration ?? (int)global::DotNetNuke.Common.Globals.PortalRegistrationType.PublicRegistration)
        {
			case (int)global::DotNetNuke.Common.Globals.PortalRegistrationType.PrivateRegistration:
				// private
				newUser.Membership.Approved = false;
				return global::DotNetNuke.Services.Mail.MessageType.UserRegistrationPrivate;

			case (int)global::DotNetNuke.Common.Globals.PortalRegistrationType.PublicRegistration:
				// public
				newUser.Membership.Approved = true;
				return global::DotNetNuke.Services.Mail.MessageType.UserRegistrationPublic;

			case (int)global::DotNetNuke.Common.Globals.PortalRegistrationType.VerifiedRegistration:
				// verified
				newUser.Membership.Approved = false;
				return global::DotNetNuke.Services.Mail.MessageType.UserRegistrationVerified;

			default:
				newUser.Membership.Approved = false;
				return global::DotNetNuke.Services.Mail.MessageType.UserRegistrationPublic;
		}
    }

    /// <summary>
    /// Builds the unsaved user: PortalID is -1 without a portal, and DisplayName joins first and
    /// last name with a space ('Ann' and '' give 'Ann '). The username is the email when
    /// registering with email, else the parameter or field lookup. Email is always required, since
    /// GetEmailInFields throws when none is found.
    /// </summary>
    private UserInfo ComputeUserProfile(ActionContext context, PortalSettings portal)
    {
		// new user object
		UserInfo newUser = new UserInfo();

		newUser.PortalID = portal == null ? -1 : portal.PortalId;

		string firstName = FirstName;
		if (string.IsNullOrEmpty(firstName))
			firstName = context["FirstName"]?.ToString();
		string lastName = LastName;
		if (string.IsNullOrEmpty(lastName))
			lastName = context["LastName"]?.ToString();

		newUser.FirstName = firstName ?? "";
		newUser.LastName = lastName ?? "";
		newUser.DisplayName = newUser.FirstName + " " + newUser.LastName;
		newUser.Email = GetEmailInFields(context);
		if(string.IsNullOrEmpty(newUser.Email) && RegisterWithEmail)
			throw new ArgumentException("Could not determine email field needed to create new user account!");

		if (RegisterWithEmail)
		{
			newUser.Username = newUser.Email;
		}
		else
		{
			newUser.Username = string.IsNullOrEmpty(UsernameField) ? GetUsernameInFields(context) : UsernameField;
		}

		if (string.IsNullOrEmpty(newUser.Username))
			throw new ArgumentException("Could not determine username field needed to create new user account!");

		// The email is also copied into the profile property of the same name.
		newUser.Profile.SetProfileProperty("Email", newUser.Email);
		return newUser;
	}

    /// <summary>
    /// A random password is stored under 'regrandompass' so a following login action can read it
    /// back. Otherwise the confirm field, the password field and the 'password' value are tried in
    /// turn; only a null result throws, so an empty string is returned as is.
    /// </summary>
    private string GetPassword(ActionContext context)
    {
        string password;
		// are we supposed to generate a random password?
		if (RandomPass)
		{
			password = UserController.GeneratePassword();
			context["regrandompass"] = password;
		}
		else
		{
			password = context.GetValueByFieldType(CommonFormFieldType.Password_ConfirmPasswordFormField);

			if(string.IsNullOrEmpty(password))
				password = context.GetValueByFieldType(CommonFormFieldType.PasswordFormField);
			if (string.IsNullOrEmpty(password))
				password = context["password"]?.ToString();

			if (password == null)
				throw new ArgumentException("Could not determine password field needed to create new user account!");
		}

		return password;
	}

	/// <summary>
	/// Uses the email field type and 'email' value instead of the username ones when registering
	/// with email; an empty string comes back rather than null when nothing is found.
	/// </summary>
	string GetUsernameInFields(ActionContext context)
	{
		string username;
		if (!RegisterWithEmail)
			username = context.GetValueByFieldType(CommonFormFieldType.UserName);
		else username = context.GetValueByFieldType(CommonFormFieldType.Email);
		if (string.IsNullOrEmpty(username))
		{
			username = !RegisterWithEmail
				? context["username"]?.ToString() ?? ""
				: context["email"]?.ToString() ?? "";
		}
		return username;
	}

	/// <summary>
	/// The EmailField parameter wins, then the email field type, then the 'email' value; an empty
	/// result throws.
	/// </summary>
	string GetEmailInFields(ActionContext context)
	{
		string email = EmailField;
		if (string.IsNullOrEmpty(email))
			email = context.GetValueByFieldType(CommonFormFieldType.Email);
		if (string.IsNullOrEmpty(email))
		{
			email = context["email"]?.ToString() ?? "";
		}
		if (string.IsNullOrEmpty(email))
			throw new ArgumentException("Could not determine email field needed to create new user account!");

		return email;
	}
}

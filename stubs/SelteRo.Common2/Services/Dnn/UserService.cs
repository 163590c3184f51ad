// Stand-in for the shared services library's user service (SelteRo.Common2), on the host
// stand-in's user store.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Membership;
using PlantAnApp.Exceptions;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IUserService
    {
        UserInfo FindOnPortal(string idNameOrEmail, int portalId);

        UserInfo FindOnAllPortals(string idNameOrEmail);

        UserInfo GetUserById(int portalId, int userId);

        UserInfo GetUserByName(int portalId, string username);

        /// <summary>
        /// The address of the current request's client; null outside a request.
        /// </summary>
        string CurrentUserIp { get; }

        void CreateUser(ref UserInfo user, bool registerWithEmail);

        bool ValidateUser(IPortalSettings portalSettings, string username, string password);

        Uri GeneratePasswordResetUri(UserInfo user, TabInfo resetPasswordTab, PortalSettings portalSettings);

        /// <summary>
        /// Turns each match of the patterns in the template into the [PasswordResetUri] token.
        /// </summary>
        string PatchResetPasswordEmailTemplate(string template, Uri resetUri, string[] patterns);

        void LoginWithoutPassword(PortalSettings portalSettings, UserInfo user, string ip, bool createPersistentCookie);
    }

    public class UserService : IUserService
    {
        /// <summary>
        /// Tries the value as a user id, then as a username, then as an e-mail address.
        /// </summary>
        public UserInfo FindOnPortal(string idNameOrEmail, int portalId)
        {
            if (string.IsNullOrWhiteSpace(idNameOrEmail))
            {
                return null;
            }

            var value = idNameOrEmail.Trim();
            var total = 0;
            return (int.TryParse(value, out var userId) ? GetUserById(portalId, userId) : null)
                ?? GetUserByName(portalId, value)
                ?? UserController.GetUsersByEmail(portalId, value, 0, 1, ref total).Cast<UserInfo>().FirstOrDefault();
        }

        public UserInfo FindOnAllPortals(string idNameOrEmail)
        {
            return PortalController.Instance.GetPortals().Cast<PortalInfo>()
                .Select(portal => FindOnPortal(idNameOrEmail, portal.PortalId))
                .FirstOrDefault(user => user != null);
        }

        public UserInfo GetUserById(int portalId, int userId)
        {
            return UserController.GetUserById(portalId, userId);
        }

        public UserInfo GetUserByName(int portalId, string username)
        {
            return UserController.GetUserByName(portalId, username);
        }

        public string CurrentUserIp => HttpContext.Current?.Request.UserHostAddress;

        public void CreateUser(ref UserInfo user, bool registerWithEmail)
        {
            var status = UserController.CreateUser(ref user);
            if (status != UserCreateStatus.Success)
            {
                throw new InternalException($"The user {user.Username} was not created: {status}.", "The account could not be created.");
            }
        }

        public bool ValidateUser(IPortalSettings portalSettings, string username, string password)
        {
            var status = UserLoginStatus.LOGIN_FAILURE;
            return UserController.ValidateUser(portalSettings.PortalId, username, password, "", portalSettings.PortalName, CurrentUserIp, ref status) != null;
        }

        /// <summary>
        /// The reset page's URL with a new reset token of the user.
        /// </summary>
        public Uri GeneratePasswordResetUri(UserInfo user, TabInfo resetPasswordTab, PortalSettings portalSettings)
        {
            UserController.ResetPasswordToken(user);
            return new Uri(Globals.NavigateURL(resetPasswordTab.TabID, portalSettings, "", "resetToken=" + user.PasswordResetToken));
        }

        public string PatchResetPasswordEmailTemplate(string template, Uri resetUri, string[] patterns)
        {
            return patterns.Aggregate(template ?? "", (text, pattern) => Regex.Replace(text, pattern, "[PasswordResetUri]"));
        }

        public void LoginWithoutPassword(PortalSettings portalSettings, UserInfo user, string ip, bool createPersistentCookie)
        {
            UserController.UserLogin(portalSettings.PortalId, user, portalSettings.PortalName, ip, createPersistentCookie);
        }
    }
}

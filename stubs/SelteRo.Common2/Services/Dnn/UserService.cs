// Stand-in for the shared services library's user service (SelteRo.Common2), on the host
// stand-in's user store.
using System.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IUserService
    {
        UserInfo FindOnPortal(string idNameOrEmail, int portalId);

        UserInfo FindOnAllPortals(string idNameOrEmail);

        UserInfo GetUserById(int portalId, int userId);

        UserInfo GetUserByName(int portalId, string username);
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
    }
}

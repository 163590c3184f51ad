// Stand-in for the host platform's user store (DotNetNuke): users kept in memory and handed out
// through the data cache, so a user changed but not saved stays so until its cache is cleared.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Profile;
using DotNetNuke.Framework;
using DotNetNuke.Security.Membership;
using DotNetNuke.Security.Roles;

namespace DotNetNuke.Entities.Users
{
    public interface IUserController
    {
        UserInfo GetUserById(int portalId, int userId);
    }

    public class UserController : ServiceLocator<IUserController, UserController>, IUserController
    {
        private const int MinPasswordLength = 7;

        private static readonly ConcurrentDictionary<int, UserInfo> Saved = new ConcurrentDictionary<int, UserInfo>();
        private static int lastId;

        /// <summary>
        /// Usernames are unique across portals; a super user (portal -1) is found on every portal.
        /// </summary>
        public static UserCreateStatus CreateUser(ref UserInfo user)
        {
            var username = user.Username;
            if (string.IsNullOrWhiteSpace(username))
            {
                return UserCreateStatus.InvalidUserName;
            }

            if (Saved.Values.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
            {
                return UserCreateStatus.DuplicateUserName;
            }

            if (!ValidatePassword(user.Membership.Password))
            {
                return UserCreateStatus.InvalidPassword;
            }

            user.UserID = Interlocked.Increment(ref lastId);
            Saved[user.UserID] = user.Clone();
            return UserCreateStatus.Success;
        }

        UserInfo IUserController.GetUserById(int portalId, int userId)
        {
            return GetUserById(portalId, userId);
        }

        public static UserInfo GetUserById(int portalId, int userId)
        {
            return Saved.TryGetValue(userId, out var saved) && OnPortal(saved, portalId) ? Load(portalId, saved.Username) : null;
        }

        public static UserInfo GetUserByName(int portalId, string username)
        {
            return Load(portalId, username);
        }

        public static ArrayList GetUsers(int portalId)
        {
            return new ArrayList(Saved.Values.Where(u => u.PortalID == portalId && !u.IsDeleted).OrderBy(u => u.UserID).Select(u => Load(portalId, u.Username)).ToArray());
        }

        public static ArrayList GetUsersByEmail(int portalId, string emailToMatch, int pageIndex, int pageSize, ref int totalRecords)
        {
            var found = Saved.Values.Where(u => OnPortal(u, portalId) && string.Equals(u.Email, emailToMatch, StringComparison.OrdinalIgnoreCase)).OrderBy(u => u.UserID).ToList();
            totalRecords = found.Count;
            return new ArrayList(found.Skip(pageIndex * pageSize).Take(pageSize).Select(u => Load(portalId, u.Username)).ToArray());
        }

        /// <summary>
        /// Saves the user's own fields; the password and the profile are saved by their own calls.
        /// </summary>
        public static void UpdateUser(int portalId, UserInfo user)
        {
            if (Saved.TryGetValue(user.UserID, out var saved))
            {
                var updated = user.Clone();
                updated.Membership.Password = saved.Membership.Password;
                updated.Profile = saved.Profile;
                Saved[user.UserID] = updated;
                ClearCache(portalId, user.UserID);
            }
        }

        public static bool ValidatePassword(string password)
        {
            // This stub checks only the length; DotNetNuke also applies the membership provider's
            // other password rules, such as required non-alphanumeric characters and a password
            // expression.
            return !string.IsNullOrEmpty(password) && password.Length >= MinPasswordLength;
        }

        /// <summary>
        /// Sets a new generated password and returns it.
        /// </summary>
        public static string ResetPassword(UserInfo user, string passwordAnswer)
        {
            // passwordAnswer is ignored in this stub; DotNetNuke hands it to the membership
            // provider, which rejects a wrong answer when question and answer are required.
            var password = GeneratePassword();
            Saved[user.UserID].Membership.Password = password;
            ClearCache(user.PortalID, user.UserID);
            return password;
        }

        public static string GeneratePassword()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// The user when the password is right and the user is approved and not locked out; null
        /// otherwise. loginStatus tells which.
        /// </summary>
        public static UserInfo ValidateUser(int portalId, string username, string password, string verificationCode, string portalName, string ip, ref UserLoginStatus loginStatus)
        {
            var user = GetUserByName(portalId, username);
            var membership = user == null ? null : Saved[user.UserID].Membership;
            // This stub does not count failed attempts, so a wrong password never locks the user
            // out, unlike the membership provider, which locks out after too many failures;
            // verificationCode, portalName and ip go unused.
            loginStatus = membership?.Password != password || password == null ? UserLoginStatus.LOGIN_FAILURE
                : membership.LockedOut ? UserLoginStatus.LOGIN_USERLOCKEDOUT
                : !membership.Approved ? UserLoginStatus.LOGIN_USERNOTAPPROVED
                : user.IsSuperUser ? UserLoginStatus.LOGIN_SUPERUSER : UserLoginStatus.LOGIN_SUCCESS;
            return loginStatus == UserLoginStatus.LOGIN_SUCCESS || loginStatus == UserLoginStatus.LOGIN_SUPERUSER ? user : null;
        }

        public static UserInfo UserLogin(int portalId, string username, string password, string verificationCode, string portalName, string ip, ref UserLoginStatus loginStatus, bool createPersistentCookie)
        {
            var user = ValidateUser(portalId, username, password, verificationCode, portalName, ip, ref loginStatus);
            if (user != null)
            {
                UserLogin(portalId, user, portalName, ip, createPersistentCookie);
            }

            return user;
        }

        /// <summary>
        /// Signs the user in: the time and the address of the login are saved with the user.
        /// </summary>
        public static void UserLogin(int portalId, UserInfo user, string portalName, string ip, bool createPersistentCookie)
        {
            // This stub issues no authentication cookie and ignores createPersistentCookie,
            // whereas DotNetNuke signs the user in with a forms authentication ticket.
            var saved = Saved[user.UserID];
            saved.Membership.LastLoginDate = DateTime.Now;
            saved.LastIPAddress = ip;
            ClearCache(portalId, user.UserID);
        }

        /// <summary>
        /// True when the user was locked out.
        /// </summary>
        public static bool UnLockUser(UserInfo user)
        {
            var membership = Saved[user.UserID].Membership;
            var wasLockedOut = membership.LockedOut;
            membership.LockedOut = false;
            ClearCache(user.PortalID, user.UserID);
            return wasLockedOut;
        }

        /// <summary>
        /// Gives the user a new token for a password reset link.
        /// </summary>
        public static void ResetPasswordToken(UserInfo user)
        {
            // This stub sets no expiry, whereas DotNetNuke also sets PasswordResetExpiration from
            // the host's setting for how long a reset link stays valid.
            user.PasswordResetToken = Guid.NewGuid();
            Saved[user.UserID].PasswordResetToken = user.PasswordResetToken;
            ClearCache(user.PortalID, user.UserID);
        }

        /// <summary>
        /// The site database's ChangeUsername procedure, run on this store.
        /// </summary>
        internal static void ChangeUsername(int userId, string newUsername)
        {
            if (Saved.Values.Any(u => u.UserID != userId && string.Equals(u.Username, newUsername, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("The username " + newUsername + " is taken.");
            }

            ClearCache(Saved[userId].PortalID, userId);
            Saved[userId].Username = newUsername;
        }

        public static bool ChangePassword(UserInfo user, string oldPassword, string newPassword)
        {
            var membership = Saved[user.UserID].Membership;
            if (membership.Password != oldPassword || !ValidatePassword(newPassword))
            {
                return false;
            }

            membership.Password = newPassword;
            ClearCache(user.PortalID, user.UserID);
            return true;
        }

        internal static void SaveProfile(UserInfo user, UserProfile profile)
        {
            Saved[user.UserID].Profile = profile;
            ClearCache(user.PortalID, user.UserID);
        }

        /// <summary>
        /// Removes every user with the name, as the membership provider deletes by name.
        /// </summary>
        internal static bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            var deleted = false;
            foreach (var user in Saved.Values.Where(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                ClearCache(user.PortalID, user.UserID);
                deleted |= Saved.TryRemove(user.UserID, out _);
                if (deleteAllRelatedData)
                {
                    RoleController.DeleteUserRoles(user.UserID);
                }
            }

            return deleted;
        }

        internal static void ClearCache(int portalId, int userId)
        {
            if (Saved.TryGetValue(userId, out var saved))
            {
                DataCache.ClearUserCache(portalId, saved.Username);
                DataCache.ClearUserCache(saved.PortalID, saved.Username);
            }
        }

        private static bool OnPortal(UserInfo user, int portalId)
        {
            return user.PortalID == portalId || user.IsSuperUser;
        }

        private static UserInfo Load(int portalId, string username)
        {
            var key = DataCache.UserCacheKey(portalId, username);
            var user = DataCache.GetCache<UserInfo>(key);
            if (user == null)
            {
                var saved = Saved.Values.FirstOrDefault(u => OnPortal(u, portalId) && string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
                if (saved == null)
                {
                    return null;
                }

                user = saved.Clone();
                user.Profile = ProfileController.ReadProfile(saved);
                user.Roles = RoleController.GetUserRoles(saved.UserID).Where(r => r.Status == RoleStatus.Approved).Select(r => r.RoleName).ToArray();
                DataCache.SetCache(key, user);
            }

            return user;
        }
    }
}

/*
 * Copies chosen users, together with their role memberships, onto chosen portals by running two
 * database stored procedures per user and portal pair. Execute first sets the Log delegate that
 * every other method uses, then resolves the portal list and the user list. Each list is either
 * "*" or a comma-separated list of ids. Duplicates are dropped, and a listed user is kept only if
 * it exists on at least one selected portal. Each portal gets one SQL connection, which is shared
 * by all the stored-procedure calls for that portal.
 */
using SelteRo.Common2.IoC;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using PlantAnApp.Logging;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lib.Orm.Db.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

namespace SelteRo.Common.Actions.UserManagement
{
	class SyncUsers : SelteRo.Common2.EntryPoint.InjectableFeatureLock, IActionImpl
	{
		/// <summary>
		/// Assigned at the start of Execute; every helper calls it, so none of them can run before
		/// Execute sets it.
		/// </summary>
		Action<eLogLevel, Func<string>> Log;

		public override Feature GetFeature(object actionInfo) => FeatureFlags.Users;

		[IoCService]
		IDbConnectionResolver DbConnectionResolver { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Global, ApplyTokens = true)]
		public string Portals { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Global, ApplyTokens = true)]
		public string Users { get; set; }

		public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
		{
		}

		public IActionResult Execute(ActionContext context)
		{
			Log = (level, message) =>
			{
				context.Log(level, () => "[SyncUsers] " + message());
			};

			var portals = ProcessPortals();

			var users = ProcessUsers(portals);

			// Example: Portals "0, 2" and Users "5,5,7", with both users found, give users 5 and 7
			// on portals 0 and 2, which is four pairs and eight stored-procedure calls. Each user
			// is cloned before that user's roles.
			foreach (var portal in portals) {
				Log(eLogLevel.Trace, () => $"--- Cloning on portal #{portal.PortalID}.");

				using (var connection = new SqlConnection(DbConnectionResolver.Default.ConnectionString)) {
					connection.Open();

					foreach (var userId in users) {
						Log(eLogLevel.Trace, () => $"--- Cloning user #{userId} on portal #{portal.PortalID}.");

						CloneUserForPortal(userId, portal.PortalID, connection);
						CloneUserRolesForPortal(userId, portal.PortalID, connection);

						Log(eLogLevel.Trace, () => $"Successfully cloned user #{userId} on portal #{portal.PortalID}.");
					}
				}
			}

			return null;
		}

		private List<int> ProcessUsers(List<PortalInfo> portals)
		{
			if (string.IsNullOrWhiteSpace(Users))
				throw new Exception("Users field cannot be empty!");

			// '*' for all users
			if (string.Compare(Users.Trim(), "*") == 0)
				return TakeAllUsersFromPortals(portals);

			// otherwise take from provided ids
			return TakeUsersFromPortals(portals);
		}

		private List<PortalInfo> ProcessPortals()
		{
			var portals = new List<PortalInfo>();

			if (string.IsNullOrEmpty(Portals))
				throw new Exception("'Portals' field cannot be empty!");

			// '*' for all portals
			if (string.Compare(Portals.Trim(), "*") == 0) {
				portals = PortalController.Instance.GetPortals().Cast<PortalInfo>().ToList();

				Log(eLogLevel.Trace, () => $"Using all portals: " + string.Join(", ", portals.Select(p => "#" + p.PortalID.ToString()).ToArray()) + ".");

				return portals;
			}

			// otherwise split by comma and get relevant ones
			try {
				var inputPortals = Portals.SplitAndTrim(',', StringSplitOptions.RemoveEmptyEntries);

				foreach (var input in inputPortals) {
					var nextPortal = PortalController.Instance.GetPortal(int.Parse(input));
					if (nextPortal == null)
						throw new Exception("PortalId " + input + "not found!");

					// A portal id listed twice is added only once.
					if (!portals.Contains(nextPortal))
						portals.Add(nextPortal);
				}
			}
			catch (Exception ex) {
				throw new Exception("Error occurred when trying to cast a string to int. Make sure you have the right separator (comma) or you have inserted a valid integer.", ex);
			}

			if (!portals.Any())
				throw new Exception("No portal could be found. Maybe check the id?");

			Log(eLogLevel.Trace, () => $"Syncing between portals: " + string.Join(", ", portals.Select(p => "#" + p.PortalID.ToString()).ToArray()) + ".");

			return portals;
		}

		/// <summary>
		/// Returns true as soon as any selected portal yields a user with a non-negative id. The
		/// string id is parsed here, and a parse failure surfaces in TakeUsersFromPortals' catch.
		/// </summary>
		private bool UserExists(string userId, List<PortalInfo> portals)
		{
			// Checks to see if user exists on the portal group
			foreach (var portal in portals) {
				var user = UserController.GetUserById(portal.PortalID, int.Parse(userId));
				if (user != null && user.UserID > -1) {
					Log(eLogLevel.Trace, () => $"User {user.Username}(#{user.UserID}) found on portal {portal.PortalID}.");

					return true;
				}
			}

			Log(eLogLevel.Trace, () => $"UserId #{userId} was not found among portals " + string.Join(", ", portals.Select(p => "#" + p.PortalID.ToString()).ToArray()) + ".");

			return false;
		}

		/// <summary>
		/// Builds the union of user ids across the portals, keeping first-seen order with no
		/// repeats.
		/// </summary>
		private List<int> TakeAllUsersFromPortals(List<PortalInfo> portals)
		{
			var users = new List<int>();

			foreach (var portal in portals) {
				var portalUsers = UserController.GetUsers(portal.PortalID);

				foreach (UserInfo u in portalUsers) {
					if (!users.Contains(u.UserID))
						users.Add(u.UserID);
				}
			}

			Log(eLogLevel.Trace, () => $"Found all users from portals " + string.Join(", ", portals.Select(p => p.PortalID.ToString()).ToArray()) + ": " + string.Join(", ", users.Select(userId => "#" + userId).ToArray()) + ".");

			return users;
		}

		private List<int> TakeUsersFromPortals(List<PortalInfo> portals)
		{
			var usersToShare = new List<int>();

			try {
				var inputUsers = Users.SplitAndTrim(',', StringSplitOptions.RemoveEmptyEntries);

				foreach (var input in inputUsers) {
					// Duplicate ids are skipped before the existence check, so a repeated id costs
					// no extra lookups.
					if (!usersToShare.Contains(int.Parse(input))) {
						// If the user doesn't exist in any of the portals don't share it
						if (UserExists(input, portals))
							usersToShare.Add(int.Parse(input));
					}
				}
			}
			catch (Exception ex) {
				throw new Exception("Error occurred when trying to cast a string to int.\nMake sure you have the right separator (comma) or you have inserted a valid integer.\n", ex);
			}

			Log(eLogLevel.Trace, () => $"Found users from portals " + string.Join(", ", portals.Select(p => p.PortalID.ToString()).ToArray()) + ": " + string.Join(", ", usersToShare.Select(userId => "#" + userId).ToArray()) + ".");

			return usersToShare;
		}

		private void CloneUserForPortal(int userId, int portalId, SqlConnection conn)
		{
			// The name is built from the resolver's owner and object qualifier; for example, owner
			// "dbo." with qualifier "app_" gives "dbo.[app_CloneUserOnPortal]".
			string storedProcName = $"{DbConnectionResolver.Default.DbOwner}[{DbConnectionResolver.Default.ObjQualifier}CloneUserOnPortal]";

			Log(eLogLevel.Trace, () => $" > Executing stored procedure '{storedProcName}' with: @userID={userId}, @currentPortal={portalId}.");

			using (SqlCommand cmd = new SqlCommand(storedProcName, conn)) {
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.Parameters.AddWithValue("@userID", userId);
				cmd.Parameters.AddWithValue("@currentPortal", portalId);

				var rowsAffected = cmd.ExecuteNonQuery();

				Log(eLogLevel.Trace, () => $" > Cloned user #{userId} on portal #{portalId} - affected rows: {rowsAffected}.");
			}
		}

		private void CloneUserRolesForPortal(int userId, int portalId, SqlConnection conn)
		{
			string storedProcName = $"{DbConnectionResolver.Default.DbOwner}[{DbConnectionResolver.Default.ObjQualifier}CloneUserRolesForPortal]";

			Log(eLogLevel.Trace, () => $" > Executing stored procedure '{storedProcName}' with: @userID={userId}, @targetPortal={portalId}.");

			using (SqlCommand cmd = new SqlCommand(storedProcName, conn)) {
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.Parameters.AddWithValue("@userID", userId);
				cmd.Parameters.AddWithValue("@targetPortal", portalId);

				var rowsAffected = cmd.ExecuteNonQuery();

				Log(eLogLevel.Trace, () => $" > Cloned all user roles for #{userId} on portal #{portalId} - affected rows: {rowsAffected}.");
			}
		}
	}
}

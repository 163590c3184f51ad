/*
 * Adds users found by a SQL query to the action context. The query comes from the SqlQuery setting
 * and has its tokens applied with SQL encoding. The first column of each returned row is looked up
 * as a user on every portal, and matching users' ids are appended to context.Users. Errors raised
 * while querying are logged rather than rethrown.
 */
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.Exceptions;
using PlantAnApp.Ioc;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Orm.Db.Services;
using System;
using System.Data.SqlClient;

namespace SelteRo.Common.Actions.Context
{
    public class LoadUsersFromSql : IoCInjectable, IActionImpl
    {
        [IoCServiceAttribute]
        protected IUserService UserService { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Global)]
        public string SqlQuery { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
            // Reads the query directly from the action settings, defaulting to an empty string; an
            // empty query after token replacement makes Execute return without connecting.
            SqlQuery = parameters.GetValue("SqlQuery", "");
        }

        public IActionResult Execute(ActionContext context)
        {

            var strQuery = context.ApplyAllTokensEncodeSql(SqlQuery);

            if (string.IsNullOrEmpty(strQuery))
            {
                return null;
            }
            SqlConnection con = null;
            try
            {
                // The connection string comes from the default connection registered with the root
                // service container, and the 600-second timeout allows long-running queries.
                con = new SqlConnection(RootContainer.ServiceResolver.Invoke().Resolve<IDbConnectionResolver>(false).Default.ConnectionString);
                var cmd = new SqlCommand(strQuery, con)
                {
                    CommandTimeout = 600
                };
                con.Open();

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The first column may hold a numeric id or a string; ints are passed as
                        // their text form, and values without a user are skipped.
                        if (reader[0] is int)
                        {
                            if (UserService.FindOnAllPortals(((int)reader[0]).ToString()) is UserInfo user)
                            {
                                context.Users.Add(user.UserID);
                            }
                        }
                        else if (reader[0] is string)
                        {
                            if (UserService.FindOnAllPortals((string)reader[0]) is UserInfo user)
                            {
                                context.Users.Add(user.UserID);
                            }
                        }
                        else
                        {
                            // Any other column type ends the loop; the catch below logs it, and
                            // users added from earlier rows remain in context.Users.
                            throw new Exception("Data reader didn't return an int or string.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Exceptions.LogException(new Exception("Error executing query " + strQuery, e));
            }
            finally
            {
                // Closing in finally releases the connection after success and after a logged
                // failure alike; con is still null if creating the connection threw.
                con?.Close();
            }

            return null;
        }
    }
}

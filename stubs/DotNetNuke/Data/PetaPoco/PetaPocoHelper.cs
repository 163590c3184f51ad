// Stand-in for the host platform's SQL helper (DotNetNuke): runs SQL on the site database, a
// SQLite file here; {databaseOwner} and {objectQualifier} resolve to empty. SQLite has no stored
// procedures: the site database's own procedures run on the host stand-in's stores.
using System;
using System.Collections.Generic;
using System.Data;
using DotNetNuke.Entities.Users;
using Mono.Data.Sqlite;

namespace DotNetNuke.Data.PetaPoco
{
    public static class PetaPocoHelper
    {
        private static readonly Dictionary<string, Action<object[]>> Procedures = new Dictionary<string, Action<object[]>>(StringComparer.OrdinalIgnoreCase)
        {
            ["ChangeUsername"] = args => UserController.ChangeUsername(Convert.ToInt32(args[0]), (string)args[1])
        };

        /// <summary>
        /// The arguments are @0, @1, ... of the SQL, or those of the procedure in order.
        /// </summary>
        public static void ExecuteNonQuery(string connectionString, CommandType type, string sql, params object[] args)
        {
            sql = sql.Replace("{databaseOwner}", "").Replace("{objectQualifier}", "");
            if (type == CommandType.StoredProcedure)
            {
                if (!Procedures.TryGetValue(sql.Trim('[', ']'), out var procedure))
                {
                    throw new InvalidOperationException("The site database has no procedure " + sql);
                }

                procedure(args);
                return;
            }

            using (var connection = new SqliteConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandType = type;
                command.CommandText = sql;
                for (var i = 0; i < args.Length; i++)
                {
                    command.Parameters.AddWithValue("@" + i, args[i]);
                }

                command.ExecuteNonQuery();
            }
        }
    }
}

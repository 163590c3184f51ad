// Stand-in for the application framework's SQL helpers (PlantAnApp): connections are SQLite
// (Mono.Data.Sqlite), which replaces SQL Server here and reads its [bracket] names.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Mono.Data.Sqlite;
using PlantAnApp.Ioc;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Orm.Db.Services;
using PlantAnApp.Logging;

namespace PlantAnApp.Lib.Orm.Utils
{
    public static class SqlUtil
    {
        /// <summary>
        /// A closed connection; with resolve, the text may be a connection name or empty for the
        /// site database.
        /// </summary>
        public static DbConnection GetDbConnection(string connectionString, bool resolve = false)
        {
            if (resolve)
            {
                connectionString = Resolver.Resolve(connectionString).ConnectionString;
            }

            return new SqliteConnection(connectionString);
        }

        public static string ReplaceDbOwnerAndPrefix(string sql)
        {
            return string.IsNullOrEmpty(sql) ? sql : Resolver.ResolveDbOwnerAndPrefix(sql);
        }

        /// <summary>
        /// An empty table with the columns of the given table, named like it.
        /// </summary>
        public static DataTable GetDataTable(DbConnection conn, string tableName)
        {
            var table = new DataTable(tableName);
            var command = conn.CreateCommand();
            command.CommandText = "SELECT * FROM " + tableName + " WHERE 1 = 0";
            using (var reader = command.ExecuteReader())
            {
                table.Load(reader);
            }

            table.TableName = tableName;
            return table;
        }

        /// <summary>
        /// The primary key columns of the table.
        /// </summary>
        public static IEnumerable<SqlColumnInfo> GetOdbcIdColumns(DbConnection conn, string tableName)
        {
            return GetSchema(conn, tableName).Where(c => Equals(c["IsKey"], true))
                .Select(c => new SqlColumnInfo { Name = (string)c["ColumnName"] }).ToList();
        }

        /// <summary>
        /// The auto-increment column of the table; null when it has none.
        /// </summary>
        public static string GetOdbcIdentityColumn(string tableName, string connectionString)
        {
            using (var conn = GetDbConnection(connectionString))
            {
                conn.Open();
                return GetSchema(conn, tableName).Where(c => Equals(c["IsAutoIncrement"], true))
                    .Select(c => (string)c["ColumnName"]).FirstOrDefault();
            }
        }

        private static IEnumerable<DataRow> GetSchema(DbConnection conn, string tableName)
        {
            var command = conn.CreateCommand();
            command.CommandText = "SELECT * FROM " + tableName;
            using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo | CommandBehavior.SchemaOnly))
            {
                return reader.GetSchemaTable().Rows.Cast<DataRow>().ToList();
            }
        }

        private static IDbConnectionResolver Resolver
        {
            get { return RootContainer.ServiceResolver().Resolve<IDbConnectionResolver>(); }
        }
    }

    public class SqlColumnInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// The name in brackets, safe to write into SQL.
        /// </summary>
        public string SafeName
        {
            get { return "[" + Name.Replace("]", "]]") + "]"; }
        }
    }

    public static class SqlUtilTimeout
    {
        public const int DefaultTimeout = 30;

        /// <summary>
        /// The query timeout in seconds (0: no limit); empty, negative or unreadable values give
        /// the default of 30, the latter with a warning in the log.
        /// </summary>
        public static int ParseQueryTimeout(string timeout, ActionContext context)
        {
            if (string.IsNullOrWhiteSpace(timeout))
            {
                return DefaultTimeout;
            }

            if (int.TryParse(timeout.Trim(), out var seconds) && seconds >= 0)
            {
                return seconds;
            }

            context.Log(eLogLevel.Info, "Invalid query timeout '{0}', using {1} seconds.", timeout, DefaultTimeout);
            return DefaultTimeout;
        }
    }

    public static class DbDataReaderExtensions
    {
        public static bool HasColumn(this DbDataReader reader, string name)
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

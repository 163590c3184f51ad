// Stand-in for the host platform's SQL helper (DotNetNuke): runs SQL on the site database, a
// SQLite file here; {databaseOwner} and {objectQualifier} resolve to empty.
using System.Data;
using Mono.Data.Sqlite;

namespace DotNetNuke.Data.PetaPoco
{
    public static class PetaPocoHelper
    {
        public static void ExecuteNonQuery(string connectionString, CommandType type, string sql)
        {
            using (var connection = new SqliteConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandType = type;
                command.CommandText = sql.Replace("{databaseOwner}", "").Replace("{objectQualifier}", "");
                command.ExecuteNonQuery();
            }
        }
    }
}

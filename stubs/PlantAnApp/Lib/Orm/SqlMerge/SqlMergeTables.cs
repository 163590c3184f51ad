// Stand-in for the application framework's table merge (PlantAnApp): merges a source table into a
// target table on the target's primary key, in plain SQL.
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using PlantAnApp.Lib.Orm.Utils;

namespace PlantAnApp.Lib.Orm.SqlMerge
{
    public class SqlMergeTables
    {
        public void Merge(DbConnection conn, string targetTable, string sourceTable, IEnumerable<string> columns, bool insert, bool update, bool delete)
        {
            var keys = SqlUtil.GetOdbcIdColumns(conn, targetTable).Select(k => k.SafeName).ToList();
            var cols = columns.Select(c => new SqlColumnInfo { Name = c.Trim('[', ']') }.SafeName).ToList();
            var matchSource = string.Join(" AND ", keys.Select(k => $"s.{k} = {targetTable}.{k}"));

            if (delete)
            {
                Run(conn, $"DELETE FROM {targetTable} WHERE NOT EXISTS (SELECT 1 FROM {sourceTable} s WHERE {matchSource})");
            }

            var values = cols.Where(c => !keys.Contains(c)).ToList();
            if (update && values.Any())
            {
                var set = string.Join(", ", values.Select(c => $"{c} = (SELECT s.{c} FROM {sourceTable} s WHERE {matchSource})"));
                Run(conn, $"UPDATE {targetTable} SET {set} WHERE EXISTS (SELECT 1 FROM {sourceTable} s WHERE {matchSource})");
            }

            if (insert)
            {
                var list = string.Join(", ", cols);
                var matchTarget = string.Join(" AND ", keys.Select(k => $"t.{k} = s.{k}"));
                Run(conn, $"INSERT INTO {targetTable} ({list}) SELECT {string.Join(", ", cols.Select(c => "s." + c))} FROM {sourceTable} s WHERE NOT EXISTS (SELECT 1 FROM {targetTable} t WHERE {matchTarget})");
            }
        }

        private static void Run(DbConnection conn, string sql)
        {
            var command = conn.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}

// Stand-in for the application framework's connection resolver (PlantAnApp): the site database is
// the connection string "SiteSqlServer" of the config file, a SQLite file here.
using System;
using System.Configuration;
using System.IO;

namespace PlantAnApp.Lib.Orm.Db.Services
{
    public class DbConnectionInfo
    {
        public string ConnectionString { get; set; }

        public string DbOwner { get; set; } = "";

        public string ObjQualifier { get; set; } = "";
    }

    public interface IDbConnectionResolver
    {
        DbConnectionInfo Default { get; }

        /// <summary>
        /// A connection string name of the config file, or a connection string; empty means the
        /// site database.
        /// </summary>
        DbConnectionInfo Resolve(string nameOrConnectionString);

        string ResolveDbOwnerAndPrefix(string sql);
    }

    public class DbConnectionResolver : IDbConnectionResolver
    {
        public DbConnectionInfo Default
        {
            get
            {
                return new DbConnectionInfo
                {
                    ConnectionString = ConfigurationManager.ConnectionStrings["SiteSqlServer"]?.ConnectionString
                        ?? "Data Source=" + Path.Combine(Path.GetTempPath(), "SelteRo.Site.db")
                };
            }
        }

        public DbConnectionInfo Resolve(string nameOrConnectionString)
        {
            if (string.IsNullOrWhiteSpace(nameOrConnectionString))
            {
                return Default;
            }

            var named = ConfigurationManager.ConnectionStrings[nameOrConnectionString];
            return new DbConnectionInfo { ConnectionString = named?.ConnectionString ?? nameOrConnectionString };
        }

        public string ResolveDbOwnerAndPrefix(string sql)
        {
            var info = Default;
            return sql.Replace("{databaseOwner}", info.DbOwner).Replace("{objectQualifier}", info.ObjQualifier);
        }
    }
}

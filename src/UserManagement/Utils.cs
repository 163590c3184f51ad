/*
 * Holds date bounds one day inside the SQL Server datetime range, plus a SHA-256 helper. The
 * helper hashes a string's UTF-8 bytes and returns the digest as 64 lowercase hex characters, the
 * form the auto-login controller compares against stored link hashes.
 */
using System;
using System.Data.SqlTypes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SelteRo.Common.Actions.UserManagement
{
    internal static class Utils
    {
        internal static readonly DateTime MinDateSqlSafe =  SqlDateTime.MinValue.Value.AddDays(1D);
        internal static readonly DateTime MaxDateSqlSafe =  SqlDateTime.MaxValue.Value.AddDays(-1);

        internal static string SHA256_Hash(string value)
        {
            using (var sha256 = SHA256.Create())
            {
                return  string.Concat(sha256
                                            .ComputeHash(Encoding.UTF8.GetBytes(value))
                                            .Select(item => item.ToString("x2")));
            }
        }
    }
}

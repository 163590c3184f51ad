/*
 * Runs one configured SQL statement and copies the first row of its result into named tokens in
 * the action context's data store. Execute expands tokens in the query and opens a connection from
 * either the setup connection string or a connector entry. It then binds file streams and
 * token-derived parameters to the command and reads the result through PopulateTokens. The output
 * tokens are reset to empty before the connection opens and again on failure. File streams opened
 * while binding go into one list, which Execute's finally block closes, and DateTime and
 * DateTimeOffset columns also produce ISO-formatted sibling tokens.
 */
namespace SelteRo.Common.Actions.Data
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.IO;
    using System.Text.RegularExpressions;
    using DotNetNuke.Services.FileSystem;
    using PlantAnApp.Actions.Models;
    using PlantAnApp.Connectors.Services;
    using PlantAnApp.Exceptions;
    using PlantAnApp.Lib.Helpers.Types;
    using PlantAnApp.Lib.Helpers.Types.Extensions;
    using PlantAnApp.Lib.Orm.Utils;
    using PlantAnApp.Logging;

    public class ExecuteSql : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public ActionCredentials DbConnector { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Setup, ApplyTokens = true)]
        public string ConnectionString { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Setup, ApplyTokens = true)]
        public string QueryTimeout { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Setup)]
        public string SqlQuery { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Setup, IsOutputToken = true)]
        public string OutputTokenName { get; set; }

        /// <summary>
        /// Maps result column names, which may be wrapped in square brackets, to the token names
        /// that receive that column's value from the first row.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Setup)]
        public IDictionary<string, string> ExtractColumns { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Setup)]
        public IDictionary<string, string> BindTokens { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Setup)]
        public ActionEvent OnError { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Setup)]
        public bool ShowErrors { get; set; }

        /// <summary>
        /// Nothing is read here; all configuration arrives through the parameter properties.
        /// </summary>
        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // With no query there is nothing to run, but the output tokens are still cleared so
            // that later actions find empty strings.
            if (string.IsNullOrEmpty(this.SqlQuery))
            {
                this.InitializeTokens(context);
                return null;
            }

            var sqlQuery = this.TokenizeString(this.SqlQuery, context);
            sqlQuery = SqlUtil.ReplaceDbOwnerAndPrefix(sqlQuery);

            // Streams opened while binding are kept here so that the finally block can close them
            // on success and on failure; they must stay open until the command has run, because
            // parameter values refer to them.
            var streams = new List<FileStream>();
            try
            {
                using (var dbConnection = SqlUtil.GetDbConnection(this.GetConnectionString(), true))
                {
                    var comm = dbConnection.CreateCommand();
                    comm.CommandText = sqlQuery;
                    comm.CommandTimeout = SqlUtilTimeout.ParseQueryTimeout(this.QueryTimeout, context);

                    // BindFiles rewrites @File<path> markers in the command text itself, while
                    // BindParameters handles such markers only inside bind-token values.
                    this.BindFiles(comm, streams);
                    this.BindParameters(comm, context, streams);

                    // Tokens are cleared before the connection opens, so tokens that
                    // PopulateTokens does not reach hold "" rather than values from an earlier
                    // run.
                    this.InitializeTokens(context);

                    dbConnection.Open();
                    this.ExecuteCommand(comm, context);
                    context.Log(eLogLevel.DEBUG, "Done executing sql.");
                }
            }
            catch (Exception e)
            {
                // Resets the base output token and the extracted-column tokens, overwriting
                // anything PopulateTokens wrote before the failure.
                this.InitializeTokens(context);
                // Errors are handled in this order. A configured OnError handler takes over: it
                // receives the exception through the context, and its result is returned.
                // Otherwise ShowErrors rethrows the original exception with its stack. Failing
                // both, the error is wrapped with a generic user message, keeping the query and
                // the flattened exception as detail.
                if (this.OnError.HasActions)
                {
                    context.CurrentException = e;
                    return this.OnError.Execute(context);
                }

                if (this.ShowErrors)
                {
                    throw;
                }

                throw new InternalException("Error executing sql " + sqlQuery + "\n. Exception was " + e.FlattenException() + ".", "There was an error with the data. Please contact the administrator or check logs for more info.", e);
            }
            finally
            {
                // This runs after the using block has disposed the connection, so the streams
                // outlive the command's execution.
                foreach (var fileStream in streams)
                {
                    fileStream.Close();
                }
            }

            return null;
        }

        /// <summary>
        /// A non-blank ConnectionString wins. Otherwise the connector entry's "ConnectionString"
        /// value is read, with "" as the default. With neither present, null is handed to
        /// SqlUtil.GetDbConnection.
        /// </summary>
        private string? GetConnectionString()
        {
            if (!string.IsNullOrWhiteSpace(this.ConnectionString))
            {
                return this.ConnectionString;
            }

            if (this.DbConnector != null)
            {
                return ConnectorDataValueAccess.GetValue<string>(
                    this.DbConnector.Entry!,
                    "ConnectionString",
                    "",
                    false);
            }

            return null;
        }

        private void ExecuteCommand(DbCommand dbCommand, ActionContext context)
        {
            context.Log(eLogLevel.DEBUG, "Execute reader SQL query: {0}", dbCommand.CommandText);
            // Only the first row is read; with no rows, Read returns false, and the token code
            // checks HasRows so that it writes empty values instead.
            using (var dr = dbCommand.ExecuteReader())
            {
                dr.Read();
                this.PopulateTokens(dr, context);
            }
        }

        private void PopulateTokens(DbDataReader dr, ActionContext context)
        {
            // Each key is matched with its surrounding brackets removed, so "[Total]" looks up
            // column Total. A missing column throws, and Execute catches that and routes it
            // through its error handling.
            if (this.ExtractColumns.Count > 0)
            {
                foreach (var extractedColumn in this.ExtractColumns)
                {
#pragma warning disable CA1861
                    var column = extractedColumn.Key.Trim('[', ']');
#pragma warning restore CA1861
                    if (!dr.HasColumn(column))
                    {
                        throw new ArgumentException("No column named '" + column + "' was found in the result.");
                    }

                    var ordinal = dr.GetOrdinal(column);
                    this.ExpandColumnTokens(dr, context, extractedColumn.Value, ordinal);
                }
            }

            // The output token receives the first column's value, and each column also gets its
            // own token. For example, OutputTokenName "Res" with columns Id and Name yields Res
            // (the value of Id), Res:Id and Res:Name.
            if (!string.IsNullOrEmpty(this.OutputTokenName) && dr.FieldCount > 0)
            {
                this.ExpandColumnTokens(dr, context, this.OutputTokenName, 0);
                for (var i = 0; i < dr.FieldCount; i++)
                {
                    var tokenName = this.OutputTokenName + ":" + dr.GetName(i);
                    this.ExpandColumnTokens(dr, context, tokenName, i);
                }
            }
        }

        /// <summary>
        /// The value token keeps any brackets in the name, which SetTokenValue strips. The date
        /// variants are built from the already stripped name, so their suffixes attach to the bare
        /// name.
        /// </summary>
        private void ExpandColumnTokens(DbDataReader dr, ActionContext context, string baseTokenName, int ordinal)
        {
            this.SetTokenValue(context, baseTokenName, this.ReadValueFromReader(dr, ordinal));
            this.ExpandDateTimeIsoToken(dr, context, baseTokenName.Trim('[', ']'), ordinal);
        }

        /// <summary>
        /// For a date column whose token is X, this sets X:ISO in the round-trip "o" format and
        /// X:ISODate as yyyy-MM-dd. For DateTime only, it also sets X:ISOAsUtc. With no rows or a
        /// NULL value, all of these are set to null.
        /// </summary>
        private void ExpandDateTimeIsoToken(DbDataReader dr, ActionContext context, string baseTokenName, int ordinal)
        {
            var fieldType = dr.GetFieldType(ordinal);
            if (fieldType == typeof(DateTime))
            {
                DateTime? dt = null;
                var hasRows = dr.HasRows;
                var isDbNull = hasRows && dr.IsDBNull(ordinal);
                if (hasRows && !isDbNull)
                {
                    dt = dr.GetDateTime(ordinal);
                }

                this.SetTokenValue(context, baseTokenName + ":ISO", dt.HasValue ? dt.Value.ToString("o") : null);
                this.SetTokenValue(context, baseTokenName + ":ISODate", dt.HasValue ? dt.Value.ToString("yyyy-MM-dd") : null);
                // A value of unspecified kind is relabelled as UTC without shifting its clock
                // time, so 10:30 stays 10:30 but its "o" text gains a trailing Z. Local and Utc
                // values are used unchanged.
                var utcDt = dt is { Kind: DateTimeKind.Unspecified } ? DateTime.SpecifyKind((DateTime)dt, DateTimeKind.Utc) : dt;
                this.SetTokenValue(context, baseTokenName + ":ISOAsUtc", utcDt.HasValue ? utcDt.Value.ToString("o") : null);
            }
            else if (fieldType == typeof(DateTimeOffset))
            {
                // DateTimeOffset values are read only through SqlDataReader; other reader types
                // produce no ISO tokens for such columns.
                var sqlReader = dr as SqlDataReader;
                if (sqlReader != null)
                {
                    DateTimeOffset? dt = null;
                    var hasRows = dr.HasRows;
                    var isDbNull = hasRows && dr.IsDBNull(ordinal);
                    if (hasRows && !isDbNull)
                    {
                        dt = sqlReader.GetDateTimeOffset(ordinal);
                    }

                    this.SetTokenValue(context, baseTokenName + ":ISO", dt.HasValue ? dt.Value.ToString("o") : null);
                    this.SetTokenValue(context, baseTokenName + ":ISODate", dt.HasValue ? dt.Value.ToString("yyyy-MM-dd") : null);
                }
            }
        }

        private string ReadValueFromReader(DbDataReader dr, int index)
        {
            // Guards the ordinal against the width of the result; a FieldCount of 2 accepts only
            // indexes 0 and 1.
            if (dr.FieldCount <= index)
            {
                throw new IndexOutOfRangeException("The column index was outside of bounds.");
            }

            // An empty result yields "" instead of reading a value, since no row is current.
            if (!dr.HasRows)
            {
                return "";
            }

            return dr[index].ToStringOrDefault("");
        }

        private void BindFiles(DbCommand dbCommand, List<FileStream> streams)
        {
            // Only SQL Server commands get file binding; with other providers, @File<...> markers
            // stay in the text unchanged.
            if (!(dbCommand is SqlCommand sqlDbCommand))
            {
                return;
            }

            var rnd = new Random();

            // Each @File<path> marker in the query text is replaced by a freshly named VarBinary
            // parameter. The parameter is sized to the file length and holds the open stream, so
            // "VALUES (@File<a.bin>)" becomes something like "VALUES (@File12345)".
            foreach (Match match in Regex.Matches(dbCommand.CommandText, @"@File<([^>]+)>"))
            {
                var paramName = "@File" + rnd.Next(0, int.MaxValue);
                var fileStream = File.Open(match.Groups[1].Value, FileMode.Open, FileAccess.Read);
                streams.Add(fileStream);
                var param = sqlDbCommand.Parameters.Add(paramName, SqlDbType.VarBinary, (int)fileStream.Length);
                param.Value = fileStream;
                sqlDbCommand.CommandText = sqlDbCommand.CommandText.Replace(match.Value, paramName);
            }
        }

        /// <summary>
        /// Sets the output token and each extracted-column target token to an empty string;
        /// SetTokenValue skips empty names.
        /// </summary>
        private void InitializeTokens(ActionContext context)
        {
            this.SetTokenValue(context, this.OutputTokenName, "");
            if (this.ExtractColumns.Count == 0)
            {
                return;
            }

            foreach (var item in this.ExtractColumns)
            {
                context.ApplyAllTokens(item.Value);
                this.SetTokenValue(context, item.Value, "");
            }
        }

        /// <summary>
        /// A null BindTokens means there are no parameters. Each value is tokenized in the Js
        /// context, which makes date tokens resolve to their ISO form (see TokenizeString).
        /// </summary>
        private void BindParameters(DbCommand command, ActionContext context, List<FileStream> streams)
        {
            if (this.BindTokens == null)
            {
                return;
            }

            foreach (var param in this.BindTokens)
            {
                var paramKey = param.Key;
                var paramValue = this.TokenizeString(param.Value, context, TokenUtil.eTokenContext.Js);
                FileStream? fileStream;
                this.ReplaceBindParameter(command, paramKey, paramValue, context, out fileStream);
                if (fileStream != null)
                {
                    streams.Add(fileStream);
                }
            }
        }

        private void ReplaceBindParameter(DbCommand command, string paramKey, string paramValue, ActionContext context, out FileStream? fileStream)
        {
            var param = command.CreateParameter();
            param.ParameterName = "@" + paramKey;
            var m = Regex.Match(paramValue, @"@File<([^>]+)>");
            if (m.Success && param is SqlParameter sqlParam)
            {
                // The value may come from user data, so the file must lie in the portal's folder.
                var folder = FolderManager.Instance.GetFolder(context.PortalSettings.PortalId, "").PhysicalPath;
                // GetFullPath collapses ".." segments before the prefix check, so a value such as
                // "../x.txt" that resolves above the folder is rejected.
                var path = Path.GetFullPath(Path.Combine(folder, m.Groups[1].Value));
                if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InternalException("The bound file " + path + " is outside the portal folder " + folder + ".", "The file could not be read.");
                }

                var fs = File.Open(path, FileMode.Open, FileAccess.Read);
                sqlParam.SqlDbType = SqlDbType.VarBinary;
                // The size is the file length in bytes, cast to int.
                sqlParam.Size = (int)fs.Length;
                sqlParam.Value = fs;
                fileStream = fs;
            }
            else
            {
                param.Value = paramValue;
                fileStream = null;
            }

            command.Parameters.Add(param);
        }

        /// <summary>
        /// Null or empty token names are ignored. Otherwise the bracket-trimmed name serves as both
        /// the data store key and the field name, replacing any earlier entry.
        /// </summary>
        private void SetTokenValue(ActionContext context, string token, string value)
        {
            if (!string.IsNullOrEmpty(token))
            {
                context.DataStore[token.Trim('[', ']')] = new ContextField
                {
                    Name = token.Trim('[', ']'),
                    ValueObj = value,
                };
            }
        }

        /// <summary>
        /// Expands tokens using the request's app, module, page, portal and user info, plus one
        /// resolver that looks names up in the context data store; a name not found there resolves
        /// to null.
        /// </summary>
        private string TokenizeString(string sqlQuery, ActionContext context, TokenUtil.eTokenContext tokenContext = TokenUtil.eTokenContext.Sql)
        {
            return TokenUtil.Tokenize(sqlQuery, new TokenParameters
            {
                AppInfo = context.AppInfo,
                Context = tokenContext,
                Module = context.Module,
                Page = context.Page,
                PortalSettings = context.PortalSettings,
                User = context.User,
                FnTokenize = new List<Func<TokenDefinition, object>>
                {
                    token =>
                    {
                        // In the Js context, a date token resolves to its ISO sibling when one
                        // exists, so a bound value that refers to X gets X:ISO's round-trip text.
                        if (tokenContext == TokenUtil.eTokenContext.Js && context.DataStore.ContainsKey(token.Name + ":ISO"))
                        {
                            return context.DataStore[token.Name + ":ISO"];
                        }

                        if (!context.DataStore.ContainsKey(token.Name))
                        {
                            return null;
                        }

                        return context.DataStore[token.Name];
                    },
                },
            });
        }
    }
}

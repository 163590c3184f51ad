/*
 * Runs a SQL query and loads its rows into a named entity list, keeping any entities already there
 * unless ClearBeforeLoad is set. The query text has tokens applied with SQL encoding and
 * owner/prefix placeholders replaced. BindTokens become "@"-prefixed command parameters whose
 * values are tokenized against the data store. The connection string comes from the
 * ConnectionString setting, or else from the DbConnector entry. Columns are mapped to fields
 * through EntityProps, or one-to-one when it is empty, and the ":Count" data store entry is
 * updated. Errors run the OnError actions, then are logged and rethrown.
 */
using DotNetNuke.Entities.Portals;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlantAnApp.Actions.Models;
using PlantAnApp.Connectors.Services;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lib.Orm.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using System.Web;
using System.Web.Http;

namespace SelteRo.Common.Actions.Entities
{
	public class LoadFromSql : IActionImpl
	{
        [ActionParameter(ApplyTokens = true)]
        public ActionCredentials DbConnector { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = true)]
        public string ConnectionString { get; set; }

        /// <summary>
        /// Kept as text and turned into the command timeout by ParseQueryTimeout at execute time.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
		public string QueryTimeout { get; set; }

		/// <summary>
		/// Tokens are not applied by the framework here; Execute applies them itself with SQL
		/// encoding.
		/// </summary>
		[ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = false)]
		public string SqlQuery { get; set; }

		/// <summary>
		/// Keys are parameter names without the "@"; values are token expressions resolved per
		/// call.
		/// </summary>
		[ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = false)]
		public IDictionary<string, string> BindTokens { get; set; }

		/// <summary>
		/// Name of the entity list in which the results of the query are saved.
		/// </summary>
		[ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = true)]
		public string EntityName { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Settings)]
		public bool ClearBeforeLoad { get; set; }

		/// <summary>
		/// Maps a column name (key, tokenized per row) to a field name (value, with square brackets
		/// trimmed).
		/// </summary>
		[ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = false)]
		public IDictionary<string, string> EntityProps { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = false)]
		public IList<IActionInfoBase> OnError { get; set; }

		public void Init(StringsDictionary settings, SettingsDictionary parameters)
		{
		}

		/// <summary>
		/// Executes a direct SQL query (select) and saves the data in the entity list
		/// </summary>
		/// <exception cref="PlantAnApp.Exceptions.InternalException"></exception>
		public IActionResult Execute(ActionContext context)
		{
			if (!context.Entities.ContainsKey(EntityName) || ClearBeforeLoad)
			{
				context.Entities[EntityName] = new ContextList();
			}

			// The count is reset to 0 even when existing entities are kept, and before the
			// empty-query early return.
			context.DataStore[EntityName + ":Count"] = new ContextField() { Name = EntityName + ":Count", ValueObj = 0 };

			string sql = context.ApplyAllTokensEncodeSql(SqlQuery);
			sql = SqlUtil.ReplaceDbOwnerAndPrefix(sql);

			// An empty query ends here, after the list and the zero count are already set.
			if (String.IsNullOrEmpty(sql))
				return null; // Do nothing...

			try
			{
				using (var conn = SqlUtil.GetDbConnection(GetConnectionString(), true))
				{
					var command = conn.CreateCommand();
					command.CommandText = sql;
					command.CommandTimeout = SqlUtilTimeout.ParseQueryTimeout(QueryTimeout, context);
					BindParameters(command, context);

					conn.Open();

					// The new list copies the existing entities, so earlier rows are kept and the
					// query's rows are appended after them. Property definitions of the old list
					// are not copied; they are rebuilt below.
					var entities = new ContextList();
					if (context.Entities.ContainsKey(EntityName))
						entities.Entities.AddRange(context.Entities[EntityName]);
					context.Entities[EntityName] = entities;

					// The whole result is buffered in a DataTable, so the reader is closed before
					// any row is mapped.
					var table = new DataTable();
					using (var reader = command.ExecuteReader())
					{
						table.Load(reader);
					}

					// if no properties are given, initialize them from the result columns
					if (!EntityProps.Any())
					{
						// With no mapping, each column maps to itself: column "Title" becomes
						// field "Title". Because the property is assigned, later runs of this same
						// instance reuse these column names.
						EntityProps = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToDictionary(colName => colName, colName => colName);
					}

					// define all entity properties
					foreach (var prop in EntityProps)
					{
						entities.Properties.Add(new ContextFieldDef()
						{
							Name = prop.Value.Trim('[', ']')
						});
					}

					// parse all rows
					foreach (DataRow sqlRow in table.Rows)
					{
						var entity = new ContextEntity();
						foreach (var prop in EntityProps)
						{
							// Brackets are trimmed so that a mapping value of "[Order]" gives the
							// field "Order".
							var fieldName = prop.Value.Trim('[', ']');
							// The key is tokenized for each row; if no result column has that
							// name, the row lookup throws and the catch block runs.
							var sqlColumnName = context.ApplyAllTokens(prop.Key);
							// A SQL NULL arrives from DataRow as DBNull.Value, not null; the
							// column's .NET type is kept alongside it.
							entity.Fields[fieldName] = new ContextField()
							{
								Id = fieldName,
								Name = fieldName,
								ValueObj = sqlRow[sqlColumnName],
								Type = table.Columns[sqlColumnName].DataType
							};
						}
						entities.Entities.Add(entity);
					}

					// The count includes the entities kept from before the query, not only the new
					// rows.
					context.DataStore[EntityName + ":Count"].ValueObj = entities.Entities.Count;
				}
			}
			catch (Exception ex)
			{
				// Run actions for error handling.
				if (OnError != null && OnError.Count > 0)
				{
					foreach (var action in OnError)
					{
						var result = action.Execute(context);
						if (result != null)
							return result;
					}
				}

				context.Log(PlantAnApp.Logging.eLogLevel.E, ex.FlattenException());
				// Only debug mode rethrows the original exception; otherwise an InternalException
				// with a fixed message is thrown after the details are logged.
				if (context.IsDebug)
					throw;
				throw new InternalException("There was an error with the entity SQL. Please contact the administrator or check logs for more info.", null, ex);
			}

			return null;
		}

        /// <summary>
        /// A non-blank ConnectionString setting takes precedence over DbConnector; with neither,
        /// null is passed on to GetDbConnection.
        /// </summary>
        private string GetConnectionString()
        {
            if (!string.IsNullOrWhiteSpace(ConnectionString))
                return ConnectionString;

            if (DbConnector != null)
            {
                return ConnectorDataValueAccess.GetValue<string>(DbConnector.Entry, "ConnectionString", "", false);
            }

            return null;
        }

		private void BindParameters(DbCommand command, ActionContext context)
		{
			foreach (var item in BindTokens)
			{
				string paramName = item.Key;

				var param = command.CreateParameter();
				// The key "id" becomes "@id", the name the query text has to use.
				param.ParameterName = "@" + paramName;

				// Values are tokenized with the Formula context, not the Query default of
				// TokenizeString.
				param.Value = TokenizeString(item.Value, context, Common.TokenUtil.eTokenContext.Formula);
				command.Parameters.Add(param);
			}
		}

		/// <summary>
		/// Adds one tokenizer function that resolves names from the action's data store; for a name
		/// not present there, that function returns null.
		/// </summary>
		private string TokenizeString(string text, ActionContext context, SelteRo.Common.TokenUtil.eTokenContext tokenContext = Common.TokenUtil.eTokenContext.Query)
		{
			TokenParameters tokenParameters = new TokenParameters
			{
				AppInfo = context.AppInfo,
				Context = tokenContext,
				Module = context.Module,
				Page = context.Page,
				PortalSettings = context.PortalSettings,
				User = context.User,
				FnTokenize = new List<Func<Common.TokenDefinition, object>>()
				{
					  (Common.TokenDefinition token) => {
						// Check if it's one of the data store tokens
						if (!context.DataStore.ContainsKey(token.Name))
							return null;
						// Returns the stored ContextField object itself, not its ValueObj.
						return context.DataStore[token.Name];
					}
				}
			};

			return Common.TokenUtil.Tokenize(text, tokenParameters);
		}
	}
}

/*
 * Writes every entity of a context list into a SQL Server table with SqlBulkCopy, optionally as an
 * upsert through a temporary staging table. Execute first normalizes the bracketed table name and
 * resolves the connection string through the IoC connection resolver. It then maps entity fields
 * to columns via EntityProps and fills a DataTable shaped like the target or the staging table.
 * That table is bulk-copied, and when MergeExistingValues is set the staging rows are merged into
 * the target. Exceptions raised after the entity checks are handed to OnError through
 * GetResultOrThrowException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lib.Orm.Db.Services;
using PlantAnApp.Lib.Orm.SqlMerge;
using PlantAnApp.Lib.Orm.Utils;
using PlantAnApp.Ioc;

namespace SelteRo.Common.Actions.Entities
{
	public class ImportIntoDatabaseFromEntity : IActionImpl
	{
		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = true)]
		public string ConnectionString { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = true)]
		public string PrefixDatabaseSchema { get; set; }

		/// <summary>
		/// Specify the target table
		/// </summary>
		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = true)]
		public string TableName { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = true)]
		public string EntityName { get; set; }

		[ActionParameter]
		public bool InsertAllValues { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = false)]
		public IDictionary<string, string> EntityProps { get; set; }

		/// <summary>
		/// Upsert data; Update the data if it exists or a new value is passed
		/// </summary>
		[ActionParameter]
		public bool MergeExistingValues { get; set; }

		[ActionParameter]
		public bool OnlyUpdateValues { get; set; }

		[ActionParameter]
		public bool DeleteNonExistingValues { get; set; }

		/// <summary>
		/// Defines secondary actions which should be executed when current action throws an error
		/// </summary>
		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = false)]
		public IList<IActionInfoBase> OnError { get; set; }

		public void Init(PlantAnApp.Lib.Helpers.Types.StringsDictionary settings, PlantAnApp.Lib.Helpers.Types.SettingsDictionary parameters) { }


		public IActionResult Execute(ActionContext context)
		{
			// Leading "[" and trailing "]" are stripped and inner "]" doubled before requoting, so
			// "Orders" or "[Orders]" becomes "[Orders]", and with PrefixDatabaseSchema "sales" the
			// result becomes "[sales].[Orders]". Both properties are overwritten in place.
			TableName = $"[{TableName.TrimStart('[').TrimEnd(']').Replace("]", "]]")}]";
			this.EntityName = string.IsNullOrEmpty(EntityName) ? context.DefaultEntity : this.EntityName;

			PrefixDatabaseSchema = PrefixDatabaseSchema.TrimStart('[').TrimEnd(']');
			if (!string.IsNullOrEmpty(PrefixDatabaseSchema))
			{
				TableName = $"[{PrefixDatabaseSchema.Replace("]", "]]")}].{TableName}";
			}

			if (EntityName.IsNullOrEmpty())
			{
				throw new InternalException("Please provide an entity name.");
			}

			if (!context.Entities.ContainsKey(EntityName))
			{
				throw new InternalException("Specified entity does not exist.");
			}

			var entityList = context.Entities[EntityName];

			try
			{
				// The configured value is replaced by the connection string the resolver returns,
				// and BulkInsert and KeepIdentity use that resolved value.
				ConnectionString = RootContainer.ServiceResolver().Resolve<IDbConnectionResolver>().Resolve(ConnectionString).ConnectionString;
				if (this.InsertAllValues)
				{
					// InsertAllValues discards the configured EntityProps and maps each field of
					// the first entity to a column of the same name; an empty list makes First
					// throw, and the catch hands that to OnError.
					EntityProps = new Dictionary<string, string>();
					foreach (var key in entityList.First().Fields.Keys)
					{
						EntityProps.Add(key, key);
					}
				}

				// Create DataTable
				if (this.EntityProps.Values.Count == 0)
				{
					throw new Exception("The import into database action did not receive any Properties/DB Columns.");
				}

				using (DbConnection conn = SqlUtil.GetDbConnection(ConnectionString))
				{
					conn.Open();

					var dataTable = GetDataTable(conn);

					foreach (var entity in entityList)
					{
						var row = dataTable.NewRow();
						// EntityProps keys are entity fields and its values are column names,
						// which is why KeepIdentity and Merge read the values.
						entity.FillDataRow(row, this.EntityProps);
						dataTable.Rows.Add(row);
					}

					// The bulk copy gets a 600-second timeout and opens its own connection from
					// the connection string rather than using conn.
					BulkInsert(ConnectionString, dataTable, 600, KeepIdentity());

					if (MergeExistingValues)
					{
						var merger = new SqlMergeTables();
						// The staging rows are merged into the target over the EntityProps column
						// list, with OnlyUpdateValues passed negated alongside the two other
						// flags.
						merger.Merge(conn, TableName, dataTable.TableName, this.EntityProps.Values, !OnlyUpdateValues, this.MergeExistingValues, this.DeleteNonExistingValues);
					}
				}
			}
			catch (Exception ex)
			{
				return context.GetResultOrThrowException(OnError, ex);
			}

			return null;
		}

		private DataTable GetDataTable(DbConnection conn)
		{
			// A merge copies into an empty staging table; without one, rows go straight into the
			// target table.
			if (MergeExistingValues)
				return CreateEmptyTempTable(conn, TableName, true);


			return SqlUtil.GetDataTable(conn, TableName);
		}

		private DataTable CreateEmptyTempTable(DbConnection conn, string tableName, bool isGlobal)
		{
			var primaryKeys = SqlUtil.GetOdbcIdColumns(conn, tableName)
										.Select(tk => tk.SafeName);

			// The GUID suffix keeps concurrent runs from sharing a staging table. With isGlobal
			// the name gets "##", making it a global temp table that the separate bulk-copy
			// connection can see, since a "#" table is visible only to the session that created
			// it.
			var tempTableName = "#TempMergeAction" + Guid.NewGuid().ToString("N");

			if (isGlobal)
			{
				tempTableName = "#" + tempTableName;
			}

			// SELECT TOP 0 INTO copies the target's columns with no rows, and the target's id
			// columns then become the staging table's primary key.
			var sqlCommand = $"Select top 0 * into {tempTableName} from {tableName}";
			var dbCommand = conn.CreateCommand();
			dbCommand.CommandText = sqlCommand;
			dbCommand.ExecuteNonQuery();

			sqlCommand = $"ALTER TABLE {tempTableName} ADD PRIMARY KEY({string.Join(",", primaryKeys)})";

			var primaryKeyCommand = conn.CreateCommand();
			primaryKeyCommand.CommandText = sqlCommand;
			primaryKeyCommand.ExecuteNonQuery();

			return SqlUtil.GetDataTable(conn, tempTableName);
		}

		/// <summary>
		/// Identity values are kept when some mapped column name matches the target's identity
		/// column case-insensitively, so entity values are written into it rather than generated.
		/// When nothing matches, FirstOrDefault yields a pair with a null Key.
		/// </summary>
		private bool KeepIdentity()
		{
			var identityKey = SqlUtil.GetOdbcIdentityColumn(this.TableName, this.ConnectionString);

			var identityMapping = this.EntityProps
									 .FirstOrDefault(x => string.Compare(x.Value, identityKey, ignoreCase: true) == 0);

			return identityMapping.Key != null;
		}

		private void BulkInsert(string connectionString, DataTable table, int bulkCopyTimeout, bool keepIdentity)
		{
			SqlBulkCopyOptions options = keepIdentity ? SqlBulkCopyOptions.KeepIdentity : SqlBulkCopyOptions.Default;

			using (var bulkCopy = new SqlBulkCopy(connectionString, options))
			{
				bulkCopy.BulkCopyTimeout = bulkCopyTimeout;
				bulkCopy.DestinationTableName = table.TableName;
				bulkCopy.WriteToServer(table);
			}
		}
	}
}

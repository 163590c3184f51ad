/*
 * Tests the SQL actions against a SQLite database file in the temp folder. The constructor creates
 * the file with three Items rows and Dispose deletes it. Because xUnit builds a new instance for
 * each test, every test gets its own file. The Sql, Load and Import helpers build Data.ExecuteSql,
 * Entities.LoadFromSql and Entities.ImportIntoDatabaseFromEntity definitions that point at it. The
 * tests cover first-row token output, loading and appending entity lists, error routing to
 * OnError, token encoding versus bound parameters, the import mapping and the query timeout
 * parser.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Orm.Utils;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class DataTests : IDisposable
    {
        /// <summary>
        /// The Guid in N format makes the file name unique for each test instance, so tests running
        /// in parallel never share a database.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "SelteRo.Data." + Guid.NewGuid().ToString("N") + ".db");
        private readonly string db;

        public DataTests()
        {
            db = "Data Source=" + file;
            using (var conn = SqlUtil.GetDbConnection(db))
            {
                conn.Open();
                var command = conn.CreateCommand();
                // The third name doubles its apostrophe as SQL escaping and is stored with a
                // single quote. Two rows have a NULL Added. The Qty values 2, 5 and 1 decide which
                // rows each @Min filter keeps.
                command.CommandText = "CREATE TABLE [Items] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] TEXT NOT NULL, [Qty] INT, [Added] DATETIME);"
                    + "INSERT INTO [Items] ([Name], [Qty], [Added]) VALUES ('pen', 2, '2024-03-05 14:30:00'), ('ink', 5, NULL), ('O''Brien', 1, NULL)";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// xUnit calls this after each test because the class is IDisposable, so that test's
        /// database file is removed.
        /// </summary>
        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// Sets one token through a key/value array. OnError lists use it to show that the handler
        /// ran.
        /// </summary>
        private static object SetToken(string name, string value) => Action("Code.ApplyTokens", new { Tokens = new[] { new { Key = name, Value = value } } });

        private object Sql(string query, object extract = null, object onError = null, bool showErrors = false) => Action("Data.ExecuteSql", new
        {
            ConnectionString = db,
            SqlQuery = query,
            OutputTokenName = "Row",
            ExtractColumns = extract ?? new { },
            BindTokens = new { Min = "[Min]" },
            OnError = onError ?? new object[0],
            ShowErrors = showErrors
        });

        /// <summary>
        /// Always loads into the Items entity list. The Min binding is the default, but a test can
        /// replace it.
        /// </summary>
        private object Load(string query, object props = null, bool clear = false, object bind = null, object onError = null) => Action("Entities.LoadFromSql", new
        {
            ConnectionString = db,
            SqlQuery = query,
            EntityName = "Items",
            EntityProps = props ?? new { },
            ClearBeforeLoad = clear,
            BindTokens = bind ?? new { Min = "[Min]" },
            OnError = onError ?? new object[0]
        });

        [Fact]
        public void ExecuteSqlConnectsWithAStoredCredentialEntry()
        {
            var store = PlantAnApp.Ioc.RootContainer.ServiceResolver().Resolve<PlantAnApp.Connectors.Services.IConnectorStoreService>();
            var group = store.AddGroup(1, "Sql " + Guid.NewGuid());
            var entry = store.SaveEntry(new PlantAnApp.Connectors.Models.ConnectorInfo { Group = group, Title = "site" }, new SettingsDictionary { ["ConnectionString"] = db });
            var context = new ActionContext();
            // The stored entry's id, as text, stands in for ConnectionString, and the action takes
            // the connection string from that entry's settings.
            Run(context, new[] { Action("Data.ExecuteSql", new { DbConnector = entry.Id.ToString(), SqlQuery = "SELECT [Name] FROM [Items] ORDER BY [Id]", OutputTokenName = "Row" }) });

            Assert.Equal("pen", context["Row"].ToString());
        }

        [Fact]
        public void ExecuteSqlReadsTheFirstRowIntoTokens()
        {
            var context = new ActionContext();
            context["Min"] = 2;
            context["Skip"] = "ink";
            // With Min 2 and Skip "ink", only the first row passes, since [Skip] is replaced
            // inside the literal while @Min is bound. Row gets the first column and Row:Qty the
            // others. ExtractColumns also copies Qty and Added into FirstQty and When.
            Run(context, new[] { Sql("SELECT [Name], [Qty], [Added] FROM [Items] WHERE [Qty] >= @Min AND [Name] <> '[Skip]' ORDER BY [Id]", new { Qty = "[FirstQty]", Added = "[When]" }) });

            Assert.Equal("pen", context["Row"].ToString());
            Assert.Equal("2", context["Row:Qty"].ToString());
            Assert.Equal("2", context["FirstQty"].ToString());
            // Date columns gain :ISO, :ISODate and :ISOAsUtc sub-tokens. The stored value has no
            // zone, and the UTC form only appends Z to the same time.
            Assert.Equal("2024-03-05T14:30:00.0000000", context["Row:Added:ISO"].ToString());
            Assert.Equal("2024-03-05", context["Row:Added:ISODate"].ToString());
            Assert.Equal("2024-03-05T14:30:00.0000000Z", context["Row:Added:ISOAsUtc"].ToString());
            Assert.Equal("2024-03-05", context["When:ISODate"].ToString());

            context["Who"] = "O'Brien";
            // The bound @Who carries the apostrophe as it is and matches the third row, whose Qty
            // is 1.
            Run(context, new[] { Action("Data.ExecuteSql", new { ConnectionString = db, SqlQuery = "SELECT [Qty] FROM [Items] WHERE [Name] = @Who", OutputTokenName = "Bound", BindTokens = new { Who = "[Who]" } }) });
            Assert.Equal("1", context["Bound"].ToString());
        }

        [Theory]
        [InlineData("SELECT * FROM [Nothing]", null, true, "SqliteException")]
        [InlineData("SELECT * FROM [Nothing]", null, false, "InternalException")]
        [InlineData("SELECT [Name] FROM [Items]", "Price", false, "InternalException")]
        public void ExecuteSqlErrorsGoToOnErrorOrAreThrown(string query, string missingColumn, bool showErrors, string thrown)
        {
            // The extract case fails only because it names a Price column the query does not
            // return.
            var extract = missingColumn == null ? null : new { Price = "[Price]" };
            // Without OnError, ShowErrors true rethrows the SQLite exception itself, while false
            // wraps it in an InternalException.
            var ex = Record.Exception(() => Run(new ActionContext(), new[] { Sql(query, extract, showErrors: showErrors) }));
            Assert.Equal(thrown, ex.GetType().Name);

            var context = new ActionContext();
            context["Row"] = "old";
            // With an OnError list nothing is thrown. The handler runs, the Row token is reset to
            // an empty string, and the exception stays on CurrentException.
            Run(context, new[] { Sql(query, extract, new[] { SetToken("Handled", "yes") }, showErrors) });
            Assert.Equal("yes", context["Handled"].ToString());
            Assert.Equal("", context["Row"].ToString());
            Assert.NotNull(context.CurrentException);
        }

        [Fact]
        public void LoadFromSqlFillsTheEntityList()
        {
            var context = new ActionContext();
            context["Min"] = 2;
            context["Col"] = "Qty";
            // EntityProps maps columns to field names. Name becomes Title, and the key "[Col]" is
            // token-replaced to Qty, which becomes Amount. Only the mapped names appear in
            // Properties.
            Run(context, new[] { Load("SELECT * FROM [Items] WHERE [Qty] >= @Min ORDER BY [Id]", new[] { new { Key = "Name", Value = "[Title]" }, new { Key = "[Col]", Value = "Amount" } }) });

            var list = (ContextList)context.Entities["Items"];
            Assert.Equal(new[] { "Title", "Amount" }, list.Properties.Select(p => p.Name));
            Assert.Equal("pen,ink", string.Join(",", list.Entities.Select(e => e.Fields["Title"].ValueObj)));
            // Amount keeps the integer value and type read from Qty instead of becoming text.
            Assert.Equal(5, list.Entities[1].Fields["Amount"].ValueObj);
            Assert.Equal(typeof(int), list.Entities[1].Fields["Amount"].Type);
            Assert.Equal(2, context["Items:Count"].ValueObj());

            // Without ClearBeforeLoad, the one row below Min is appended to the two already
            // loaded, giving 3. With no EntityProps, the column names are used as field names.
            Run(context, new[] { Load("SELECT [Id], [Name] FROM [Items] WHERE [Qty] < @Min") });
            Assert.Equal(3, context["Items:Count"].ValueObj());
            Assert.Equal("O'Brien", ((ContextList)context.Entities["Items"]).Entities[2].Fields["Name"].ValueObj);

            // ClearBeforeLoad replaces both the rows and the property list, so Id is the only
            // property left.
            Run(context, new[] { Load("SELECT [Id] FROM [Items]", clear: true) });
            Assert.Equal(3, context["Items:Count"].ValueObj());
            Assert.Equal(new[] { "Id" }, context.Entities["Items"].Properties.Select(p => p.Name));
        }

        [Fact]
        public void LoadFromSqlRunsOnErrorOrThrows()
        {
            var context = new ActionContext();
            // Mapping a Price column the query lacks throws and leaves the list empty, with a
            // count of 0.
            var ex = Assert.Throws<InternalException>(() => Run(context, new[] { Load("SELECT [Name] FROM [Items]", new { Price = "Price" }) }));
            Assert.Contains("error with the entity SQL", ex.Message);
            Assert.Equal(0, context["Items:Count"].ValueObj());

            // With an OnError list, the same failure runs Flow.StopExecution instead, and Run
            // returns a result.
            Assert.NotNull(Run(context, new[] { Load("SELECT [Name] FROM [Items]", new { Price = "Price" }, onError: new[] { Action("Flow.StopExecution") }) }));
        }

        /// <summary>
        /// In the token form, the value is encoded before it goes into the literal. The apostrophe
        /// name still matches one row, and the quote-and-OR text matches none rather than all
        /// three. The bound form gives the same counts.
        /// </summary>
        [Theory]
        [InlineData("SELECT [Id] FROM [Items] WHERE [Name] = '[Who]'", "O'Brien", 1)]
        [InlineData("SELECT [Id] FROM [Items] WHERE [Name] = @Who", "O'Brien", 1)]
        [InlineData("SELECT [Id] FROM [Items] WHERE [Name] = '[Who]'", "x' OR '1' = '1", 0)]
        [InlineData("SELECT [Id] FROM [Items] WHERE [Name] = @Who", "x' OR '1' = '1", 0)]
        public void TokensInSqlAreEncodedOrBoundAsParameters(string query, string who, int count)
        {
            var context = new ActionContext();
            context["Who"] = who;
            Run(context, new[] { Load(query, bind: new { Who = "[Who]" }) });
            Assert.Equal(count, context["Items:Count"].ValueObj());
        }

        /// <summary>
        /// The connection string gets a one-second Connect Timeout and the schema prefix is empty.
        /// EntityProps maps entity fields to table columns.
        /// </summary>
        private object Import(string entity, string table, bool insertAll, object props, object onError = null) => Action("Entities.ImportIntoDatabaseFromEntity", new
        {
            ConnectionString = db + ";Connect Timeout=1",
            PrefixDatabaseSchema = "",
            TableName = table,
            EntityName = entity,
            InsertAllValues = insertAll,
            EntityProps = props,
            OnError = onError ?? new object[0]
        });

        /// <summary>
        /// Builds a Stock list with one record per name, each with a Title and an empty-string
        /// Amount.
        /// </summary>
        private static ActionContext WithList(params string[] names)
        {
            var context = new ActionContext();
            var list = new ContextList();
            foreach (var name in names)
            {
                var entity = new ContextEntity();
                entity.Fields["Title"] = new ContextField { Name = "Title", ValueObj = name };
                entity.Fields["Amount"] = new ContextField { Name = "Amount", ValueObj = "" };
                list.Entities.Add(entity);
            }

            context.Entities["Stock"] = list;
            return context;
        }

        [Fact]
        public void ImportMapsTheListOntoTheTableUpToTheBulkCopy()
        {
            var context = WithList("nib", "cap");
            // Title is mapped through the "[Name]" form and Amount goes to Qty. The OnError
            // handler shows that the failure was caught rather than thrown.
            Run(context, new[] { Import("Stock", "Items", false, new { Title = "[Name]", Amount = "Qty" }, new[] { SetToken("Handled", "yes") }) });

            // The rows are built; SqlBulkCopy, SQL Server's own client, can't reach a server here.
            Assert.Equal("yes", context["Handled"].ToString());
            Assert.IsType<SqlException>(context.CurrentException);
        }

        [Theory]
        [InlineData("Nothing", "Items", false, "InternalException")]
        [InlineData("Empty", "Items", true, "InvalidOperationException")]
        [InlineData("Stock", "NoTable", false, "SqliteException")]
        [InlineData("Stock", "Items", true, "ArgumentException")]
        [InlineData("Stock", "Items", false, "NoNullAllowedException", "Qty")]
        public void ImportRefusesBadInput(string entity, string table, bool insertAll, string thrown, string titleColumn = "Name")
        {
            var context = WithList("nib");
            context.Entities["Empty"] = new ContextList();
            // Any titleColumn other than "Name" drops the Title mapping and sends Amount to that
            // column.
            var props = titleColumn == "Name" ? (object)new { Title = "Name", Amount = "Qty" } : new { Amount = titleColumn };
            var ex = Record.Exception(() => Run(context, new[] { Import(entity, table, insertAll, props) }));

            Assert.Equal(thrown, ex.GetType().Name);
        }

        [Theory]
        [InlineData(null, 30)]
        [InlineData(" 90 ", 90)]
        [InlineData("0", 0)]
        [InlineData("-5", 30)]
        [InlineData("soon", 30)]
        public void QueryTimeoutIsParsedWithAFallback(string timeout, int seconds)
        {
            Assert.Equal(seconds, SqlUtilTimeout.ParseQueryTimeout(timeout, new ActionContext()));
        }
    }

    /// <summary>
    /// Casts indexer results, typed as object, to ContextField so that tests can compare the raw
    /// values, such as ints and ids, instead of their strings.
    /// </summary>
    internal static class FieldExtensions
    {
        public static object ValueObj(this object field) => ((ContextField)field).ValueObj;
    }
}

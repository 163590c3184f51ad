/*
 * Tests the entity-list actions that work on ActionContext.Entities, mostly starting from the
 * three-record Tasks list that Loaded builds with Entities.LoadFromJson. Small helpers build
 * action definitions as anonymous objects or JObjects. Column renders one field across a list as
 * comma-separated values, with "-" for records lacking the field. The tests cover creating and
 * extending entities, looping over filtered records with index tokens and context behaviours, JSON
 * export and import, ordering, paging, remapping, removal, and the messages for bad settings.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class EntityTests
    {
        /// <summary>
        /// The ids are JSON numbers, and two of the three tasks are open, which the filter and
        /// removal cases rely on.
        /// </summary>
        private const string Tasks = "[{\"id\":1,\"state\":\"open\"},{\"id\":2,\"state\":\"done\"},{\"id\":3,\"state\":\"open\"}]";

        /// <summary>
        /// EnforceISODateTime is always on, so date strings come out in round-trip ISO form with
        /// seven fractional digits.
        /// </summary>
        private static object Load(string name, string json, object onError = null) => Action("Entities.LoadFromJson", new { EntityName = name, JsonModel = json, EnforceISODateTime = true, OnError = onError });

        /// <summary>
        /// Gives the tokens as a JObject keyed by token name, unlike the key/value array used in
        /// DataTests.
        /// </summary>
        private static object SetToken(string name, string value) => Action("Code.ApplyTokens", new { Tokens = new JObject { [name] = value } });

        /// <summary>
        /// The object and list property maps are empty, so only plain fields are added.
        /// </summary>
        private static object Extend(string list, string field, string value) => Action("Entities.ExtendEntity", new { EntityName = list, EntityProps = new JObject { [field] = value }, EntityObjProperties = new { }, EntityListProperties = new { } });

        private static object Each(string list, object actions, object more = null)
        {
            // Merge lays the extra settings over the defaults, so a test can replace Filters or
            // add ContextBehavior, ContinueOnError or OnError.
            var settings = JObject.FromObject(new { EntityName = list, Filters = new { }, ActionList = actions });
            settings.Merge(JObject.FromObject(more ?? new { }));
            return Action("Entities.ExecuteActionsOnEntityList", settings);
        }

        private static string Column(ContextCollection list, string field) => string.Join(",", list.Select(e => e.Fields.TryGetValue(field, out var f) ? f.ValueObj : "-"));

        private static ActionContext Loaded()
        {
            var context = new ActionContext();
            Run(context, new[] { Load("Tasks", Tasks) });
            return context;
        }

        [Fact]
        public void CreateEntityAppendsRecordsWithTokenizedNames()
        {
            var context = new ActionContext();
            context["Col"] = "name";
            // Property names are token-replaced, so "[Col]" becomes "name". Field lookup ignores
            // case, so the second record's "NAME" overwrites its "Alan" with "Grace", while
            // Properties keeps both spellings.
            Run(context, new[]
            {
                Action("Entities.CreateEntity", new { EntityName = "People", EntityProps = new JObject { ["[Col]"] = "Ada", ["age"] = "36" } }),
                Action("Entities.CreateEntity", new { EntityName = "People", EntityProps = new JObject { ["[Col]"] = "Alan", ["NAME"] = "Grace" } })
            });

            var people = context.Entities["People"];
            Assert.Equal("Ada,Grace", Column(people, "name"));
            Assert.Equal("36,-", Column(people, "age"));
            Assert.Equal(new[] { "name", "NAME" }, people.Properties.Select(p => p.Name));
        }

        [Fact]
        public void EntityItemsCarryTheirPropertyTypes()
        {
            var context = new ActionContext();
            // PropertyType sets a field's Type: ListProperty gives ContextCollection,
            // ObjectProperty gives ContextEntity, and Property, "0" or an unknown name give none.
            // Extending "mode" replaces its value and moves it behind the untouched properties.
            // Extending an item that does not exist creates nothing.
            Run(context, new[]
            {
                Action("Entities.CreateEntityItem", new { EntityName = "Cfg", EntityProps = new[]
                {
                    new { PropertyName = "mode", PropertyValue = "fast", PropertyType = "Property" },
                    new { PropertyName = "tags", PropertyValue = "Tasks", PropertyType = "ListProperty" },
                    new { PropertyName = "odd", PropertyValue = "x", PropertyType = "NoSuchType" }
                } }),
                Action("Entities.ExtendEntityItem", new { EntityItemName = "Cfg", EntityProps = new[]
                {
                    new { PropertyName = "mode", PropertyValue = "slow", PropertyType = "0" },
                    new { PropertyName = "owner", PropertyValue = "Me", PropertyType = "ObjectProperty" }
                } }),
                Action("Entities.ExtendEntityItem", new { EntityItemName = "Missing", EntityProps = new[] { new { PropertyName = "a" } } })
            });

            // The item is stored under its name with a fixed identifier and an underscore in
            // front, not under Cfg alone.
            var item = context.Entities["7ef9891a-c5b2-4d09-9e31-0075f42d49cb_Cfg"];
            var fields = item.Single().Fields;
            Assert.Equal("slow", fields["mode"].ValueObj);
            Assert.Equal(new Type[] { null, typeof(ContextCollection), null, typeof(ContextEntity) }, new[] { "mode", "tags", "odd", "owner" }.Select(f => fields[f].Type));
            Assert.Equal(new[] { "tags", "odd", "mode", "owner" }, item.Properties.Select(p => p.Name));
            Assert.Single(context.Entities);
        }

        [Fact]
        public void ExtendEntityChangesTheWholeListOrOnlyTheCurrentEntity()
        {
            var context = Loaded();
            // Outside a loop, Extend sets the field on every record. Inside Each over the open
            // tasks, it sets it only on the current record, with [Tasks:id] read from that record.
            // The list gains the property only once.
            Run(context, new[]
            {
                Extend("Tasks", "owner", "me"),
                Each("Tasks", new[] { Extend("Tasks", "seen", "yes-[Tasks:id]") }, new { Filters = new { state = "open" } })
            });

            Assert.Equal("me,me,me", Column(context.Entities["Tasks"], "owner"));
            Assert.Equal("yes-1,-,yes-3", Column(context.Entities["Tasks"], "seen"));
            Assert.Equal(1, context.Entities["Tasks"].Properties.Count(p => p.Name == "seen"));

            var current = new ContextEntity();
            // When no list has the given name, ExtendEntity writes to CurrentEntity instead.
            Run(new ActionContext { CurrentEntity = current }, new[] { Extend("Nothing", "seen", "yes") });
            Assert.Equal("yes", current.Fields["seen"].ValueObj);
        }

        [Fact]
        public void ExecuteActionsOnEntityListRunsOnFilteredRecordsWithIndexTokens()
        {
            var context = Loaded();
            context["Seen"] = "";
            context["Want"] = "open";
            // Only ids 1 and 3 pass the token-replaced filter, and both index tokens read 0 and
            // then 1 for them. Seen accumulates across iterations, and the index tokens are gone
            // once the loop ends.
            Run(context, new[] { Each("Tasks", new[] { SetToken("Seen", "[Seen]#[Tasks:$Index]/[Tasks:$EntityIndex]=[Tasks:id]") }, new { Filters = new { state = "[Want]" } }) });

            Assert.Equal("#0/0=1#1/1=3", context["Seen"].ToString());
            Assert.Null(context["Tasks:$Index"]);
        }

        [Theory]
        [InlineData(0, "x", "y")]
        [InlineData(1, "", null)]
        [InlineData("UpdateInitialContextTokens", "x", null)]
        public void ExecuteActionsOnEntityListCopiesTokensByContextBehavior(object behavior, string kept, string created)
        {
            var context = Loaded();
            context["Kept"] = "";
            Run(context, new[] { Each("Tasks", new[] { SetToken("Kept", "x"), SetToken("Created", "y") }, new { ContextBehavior = behavior }) });

            Assert.Equal(kept, context["Kept"].ToString());
            Assert.Equal(created, context["Created"]?.ToString());
        }

        [Fact]
        public void ExecuteActionsOnEntityListOnErrorContinuesOrEnds()
        {
            var context = Loaded();
            var fail = new[] { Action("Flow.ThrowException", new { AdminMessage = "bad [Tasks:id]" }) };
            var log = new[] { Action("Debug.LogDebug", new { Message = "handled [Tasks:$Index] [Tasks:id]" }) };
            // ContinueOnError runs OnError for each failing record and carries on, logging all
            // three. Without it, OnError runs once on the first record, the loop stops, and Run
            // returns the toast's ExecuteJavascript. Without OnError, the first record's
            // InternalException surfaces.
            var result = Run(context, new[]
            {
                Each("Tasks", fail, new { ContinueOnError = true, OnError = log }),
                Each("Tasks", fail, new { OnError = new[] { Action("Message.ShowToast", new { Heading = "at [Tasks:id]" }) } })
            });

            Assert.Equal(new[] { "handled 0 1", "handled 1 2", "handled 2 3" }, context.LogEntries.Select(e => e.Value));
            Assert.Contains("\"heading\":\"at 1\"", ((ExecuteJavascript)result).JsCode);
            Assert.Equal("bad 1", Assert.Throws<InternalException>(() => Run(context, new[] { Each("Tasks", fail) })).Message);
        }

        [Fact]
        public void ListToJsonWritesMappedOrAllFields()
        {
            var context = Loaded();
            Run(context, new[]
            {
                Action("Entities.ListToJson", new { ListName = "Tasks", MapProperties = new { ID = "taskId" }, AdditionalProperties = new { kind = "task" }, OutputTokenName = "Mapped" }),
                Action("Entities.ListToJson", new { ListName = "Tasks", IncludeAllFields = true, MapProperties = new { }, AdditionalProperties = new { }, Identation = true, OutputTokenName = "All" })
            });

            Assert.Equal("[{\"taskId\":\"1\",\"kind\":\"task\"},{\"taskId\":\"2\",\"kind\":\"task\"},{\"taskId\":\"3\",\"kind\":\"task\"}]", context["Mapped"].ToString());
            Assert.Equal(JArray.Parse("[{id:'1',state:'open'},{id:'2',state:'done'},{id:'3',state:'open'}]"), JArray.Parse(context["All"].ToString()), JToken.EqualityComparer);
            Assert.Contains("\n", context["All"].ToString());
        }

        [Fact]
        public void LoadFromJsonFlattensObjectsArraysAndDates()
        {
            var context = new ActionContext();
            context["Data"] = "[{\"c\":{\"name\":\"Ada\",\"tags\":[\"vip\",\"new\"]}},{\"c\":{\"name\":\"Alan\"},\"x\":1}]";
            Run(context, new[]
            {
                Load("One", " {\"at\":\"2019-01-31T11:20:48Z\",\"ok\":true,\"n\":null,\"lat\":48.8583701} "),
                Load("Orders", "[Data]")
            });

            var one = context.Entities["One"].Single();
            Assert.Equal("2019-01-31T11:20:48.0000000Z|True||48.8583701", string.Join("|", one.Fields.Values.Select(f => f.ValueObj)));
            var orders = (ContextList)context.Entities["Orders"];
            Assert.Equal(new[] { "c.name", "c.tags.0", "c.tags.1" }, orders.Properties.Select(p => p.Name));
            Assert.Equal("vip", orders.Entities[0].Fields["C.TAGS.0"].ValueObj);
            Assert.Equal("[\"vip\",\"new\"]", JArray.Parse(orders.Entities[0].SpecialFields["c.tags"].ValueObj.ToString()).ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new[] { "0", "1" }, orders.Select(e => e.Name));
            Assert.Equal("2", context["Orders:Count"].ToString());
        }

        [Fact]
        public void LoadFromJsonFailureRunsOnErrorOrThrows()
        {
            var context = new ActionContext();
            // Invalid JSON with an OnError list runs the handler, Run returns the toast, and the
            // count is 0.
            var result = Run(context, new[] { Load("Bad", "{\"a\":", new[] { Action("Message.ShowToast", new { Heading = "Bad JSON" }) }) });

            Assert.IsType<ExecuteJavascript>(result);
            Assert.Equal("0", context["Bad:Count"].ToString());
            // Keys that differ only in case fail. Without OnError a plain Exception is thrown and
            // the JSON is logged. With IsDebug set, the raw JsonReaderException escapes instead.
            var ex = Assert.Throws<Exception>(() => Run(context, new[] { Load("Dup", "{\"a\":1,\"A\":2}") }));
            Assert.StartsWith("An error occurred when loading", ex.Message);
            Assert.Contains("Failed parsing JsonModel: [{\"a\":1,\"A\":2}]", context.LogEntries.Single().Value);
            context.IsDebug = true;
            Assert.Throws<Newtonsoft.Json.JsonReaderException>(() => Run(context, new[] { Load("Bad", "nope") }));
        }

        [Fact]
        public void OrderAndPaginateWorkOnIndependentCopies()
        {
            var context = Loaded();
            // Sorting by ID ignores case and gives 3, 2, 1 in a new list. Pages count from 0, so
            // page 1 of size 2 holds only id 1, and page 3 is empty. Extending Sorted afterwards
            // changes neither Tasks nor Page, so each output is an independent copy.
            Run(context, new[]
            {
                Action("Entities.OrderEntityList", new { EntityName = "Tasks", SortProperty = "ID", SortDirection = "Descending", OutputEntityName = "Sorted" }),
                Action("Entities.PaginateEntityList", new { EntityName = "Sorted", PageSize = "2", Page = "[Tasks:Count]", OutputEntityName = "Empty" }),
                Action("Entities.PaginateEntityList", new { EntityName = "Sorted", PageSize = "2", Page = "1", OutputEntityName = "Page" }),
                Extend("Sorted", "id", "changed")
            });

            Assert.Equal("changed,changed,changed", Column(context.Entities["Sorted"], "id"));
            Assert.Equal("1,2,3", Column(context.Entities["Tasks"], "id"));
            Assert.Equal("1", Column(context.Entities["Page"], "id"));
            Assert.Empty(context.Entities["Empty"]);
            Assert.Equal(2, context.Entities["Page"].Properties.Count);
        }

        [Theory]
        [InlineData("Short")]
        [InlineData("Tasks")]
        public void RemapEntityListRenamesMappedFields(string result)
        {
            var context = Loaded();
            context["Src"] = "web";
            // Each mapping row renames its from field to its to field. A mapping for a missing
            // field still adds its property, with no values. AdditionalProperties resolves record
            // fields such as [state] as well as context tokens. The result keeps only the mapped
            // and added properties, whether it is a new name or overwrites Tasks.
            Run(context, new[]
            {
                Load("Map", "[{\"from\":\"id\",\"to\":\"code\"},{\"from\":\"nothere\",\"to\":\"ghost\"}]"),
                Action("Entities.RemapEntityList", new { SourceEntityName = "Tasks", MappingEntityName = "Map", MappingEntitySourcePropertyName = "from", MappingEntityTargetPropertyName = "to", AdditionalProperties = new { src = "[Src]/[state]" }, ResultEntityName = result })
            });

            var remapped = context.Entities[result];
            Assert.Equal(new[] { "code", "ghost", "src" }, remapped.Properties.Select(p => p.Name));
            Assert.Equal("1,2,3|web/open,web/done,web/open|-,-,-", Column(remapped, "code") + "|" + Column(remapped, "src") + "|" + Column(remapped, "ghost"));
            Assert.Equal("3", context.DataStore.Single(t => t.Key.StartsWith(result) && t.Key.EndsWith(":Count") && t.Key != "Tasks:Count").Value.ToString());
        }

        [Theory]
        [InlineData("{\"state\":\"open\"}", "2")]
        [InlineData("{\"state\":\"open\",\"id\":\"3\"}", "1,2")]
        [InlineData("{\"nofield\":\"x\"}", "1,2,3")]
        [InlineData("{}", "1,2,3")]
        public void RemoveEntitiesDropsRecordsMeetingAllCriteria(string criteria, string left)
        {
            var context = Loaded();
            Run(context, new[] { Action("Entities.RemoveEntities", new { EntityName = "Tasks", Criteria = JObject.Parse(criteria) }), Action("Entities.RemoveEntities", new { EntityName = "None", Criteria = new { } }) });

            Assert.Equal(left, Column(context.Entities["Tasks"], "id"));
        }

        [Theory]
        [InlineData("Entities.ExecuteActionsOnEntityList", "{EntityName:'',Filters:{},ActionList:[]}", "Entity Name property was empty")]
        [InlineData("Entities.ExecuteActionsOnEntityList", "{EntityName:'Nope',Filters:{},ActionList:[]}", "No entity with this Entity Name: Nope")]
        [InlineData("Entities.ListToJson", "{ListName:'Nope',OutputTokenName:'J'}", "No entity named Nope")]
        [InlineData("Entities.ListToJson", "{ListName:'Tasks'}", "No output token")]
        [InlineData("Entities.ListToJson", "{ListName:'Tasks',MapProperties:[{Key:'a',Value:'x'},{Key:'A',Value:'y'}],OutputTokenName:'J'}", "duplicate keys")]
        [InlineData("Entities.OrderEntityList", "{EntityName:'Nope'}", "source entity list named 'Nope'")]
        [InlineData("Entities.OrderEntityList", "{EntityName:'Tasks',SortProperty:'zzz'}", "specified sort property")]
        [InlineData("Entities.PaginateEntityList", "{EntityName:'Nope'}", "source entity list named 'Nope'")]
        [InlineData("Entities.RemapEntityList", "{SourceEntityName:'Nope',MappingEntityName:'Tasks'}", "No entity named Nope exists.")]
        [InlineData("Entities.RemapEntityList", "{SourceEntityName:'Tasks',MappingEntityName:'Tasks',MappingEntitySourcePropertyName:'id',MappingEntityTargetPropertyName:'to',AdditionalProperties:{},ResultEntityName:'R'}", "does not contain a to property")]
        public void EntityActionsRefuseBadSettings(string type, string settings, string message)
        {
            // Loaded supplies a valid Tasks list, so each case fails only on its named problem,
            // and only a fragment of the message is compared.
            var ex = Assert.ThrowsAny<Exception>(() => Run(Loaded(), new[] { Action(type, JObject.Parse(settings)) }));
            Assert.Contains(message, ex.Message);
        }
    }
}

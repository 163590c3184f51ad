/*
 * Run the parsing actions through the shared workflow runner against an ActionContext, then read
 * back the tokens they wrote. Inputs go into the data store or the entity lists first, so the
 * tests also show that action settings are tokenized before parsing. Failing inputs are checked by
 * exception type and by a fragment of the message.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class ParsingTests
    {
        /// <summary>
        /// Builds an entity list with one Name column and two rows, so list output has two objects
        /// and a single-entity lookup has a row to pick.
        /// </summary>
        private static ContextList People()
        {
            var list = new ContextList { Properties = new List<ContextFieldDef> { new ContextFieldDef { Name = "Name" } } };
            foreach (var name in new[] { "Ada", "Alan" })
            {
                var entity = new ContextEntity();
                entity.Fields["Name"] = new ContextField { Name = "Name", ValueObj = name };
                list.Entities.Add(entity);
            }
            return list;
        }

        /// <summary>
        /// Shapes one property row as the action reads it: output key, raw text and the type that
        /// text must pass.
        /// </summary>
        private static object Property(string name, string value, string type) => new { Name = name, Value = value, TypeValidation = type };

        [Fact]
        public void CreateJsonObjectValidatesEachType()
        {
            var context = new ActionContext();
            context.Entities["People"] = People();
            context.Entities["7ef9891a-c5b2-4d09-9e31-0075f42d49cb_First"] = People();
            // Each row covers one type: True becomes a JSON boolean and 1.5 a number, the object
            // and array text are embedded as JSON rather than as strings, the entity list name
            // resolves to an array of both rows' fields, and the entity item resolves to the first
            // row.
            Run(context, new[]
            {
                Action("Parsing.CreateJsonObject", new
                {
                    OutputTokenName = "Json",
                    Properties = new[]
                    {
                        Property("s", "text", "string"), Property("b", "True", "bool"), Property("n", "1.5", "number"),
                        Property("o", "{\"a\":1}", "jsonobject"), Property("a", "[1,2]", "jsonarray"),
                        Property("list", "People", "entitylist"), Property("item", "First", "EntityObject")
                    }
                })
            });

            // JToken.EqualityComparer compares the parsed JSON, so whitespace in the token's text
            // does not matter.
            Assert.Equal(JObject.Parse("{s:'text',b:true,n:1.5,o:{a:1},a:[1,2],list:[{Name:'Ada'},{Name:'Alan'}],item:{Name:'Ada'}}"), JObject.Parse(context["Json"].ToString()), JToken.EqualityComparer);
        }

        /// <summary>
        /// Each row gives text its type cannot accept: bool takes no 1, a quoted string is no
        /// number, an array is no object and an object no array, date has no converter, and an
        /// entity list name absent from the context fails the lookup.
        /// </summary>
        [Theory]
        [InlineData("abc", "number", "is not valid")]
        [InlineData("1", "bool", "Could not convert value to boolean")]
        [InlineData("\"1\"", "number", "Could not convert value to int or float")]
        [InlineData("[1]", "jsonobject", "valid JSON object")]
        [InlineData("{}", "jsonarray", "valid JSON array")]
        [InlineData("1", "date", "not supported")]
        [InlineData("Missing", "entitylist", "Could not find the specified entity list")]
        public void CreateJsonObjectRefusesValuesOfTheWrongType(string value, string type, string message)
        {
            // Assert.Throws matches exactly System.Exception, so these errors are raised as the
            // base type and not as a subclass.
            var ex = Assert.Throws<Exception>(() => Run(new ActionContext(), new[] { Action("Parsing.CreateJsonObject", new { OutputTokenName = "Json", Properties = new[] { Property("p", value, type) } }) }));
            Assert.Contains(message, ex.Message);
        }

        [Fact]
        public void ParseJsonIntoTokensFlattensTheDocument()
        {
            var context = new ActionContext();
            context["Doc"] = "{\"user\":{\"name\":\"Ada\",\"tags\":[\"x\",\"y\"]},\"ok\":true}";
            Run(context, new[] { Action("Parsing.ParseJsonIntoTokens", new { JsonString = "[Doc]", BaseTokenName = "J" }) });

            // Nested keys are joined by colons under the base name, and array items take their
            // zero-based index. Each array also gets a Count token, so tags yields J:user:tags:1 =
            // y and J:user:tags:Count = 2.
            Assert.Equal("Ada", context["J:user:name"].ToString());
            Assert.Equal("y", context["J:user:tags:1"].ToString());
            Assert.Equal("2", context["J:user:tags:Count"].ToString());
            Assert.Equal("true", context.ApplyAllTokens("[J:ok]"));
            // Unparseable input raises InternalException, whose message starts with Invalid json
            // followed by the input.
            var ex = Assert.Throws<InternalException>(() => Run(context, new[] { Action("Parsing.ParseJsonIntoTokens", new { JsonString = "{broken", BaseTokenName = "J" }) }));
            Assert.StartsWith("Invalid json {broken", ex.Message);
        }

        [Fact]
        public void ParseXmlIntoTokensReadsElementsAndAttributes()
        {
            var context = new ActionContext();
            Run(context, new[] { Action("Parsing.ParseXmlIntoTokens", new { Xml = "<order id=\"7\"><item>pen</item><item>ink</item></order>", BaseTokenName = "X" }) });

            // Attributes are stored under an @ prefix and repeated elements are numbered from
            // zero, so the second item is X:item:1.
            Assert.Equal("7", context["X:@id"].ToString());
            Assert.Equal("ink", context["X:item:1"].ToString());
            // Without a BaseTokenName the action refuses to run.
            Assert.Throws<InternalException>(() => Run(context, new[] { Action("Parsing.ParseXmlIntoTokens", new { Xml = "<a/>" }) }));
        }

        [Fact]
        public void RegexParserStoresTheFirstGroupOrTheMatch()
        {
            var context = new ActionContext();
            context["Text"] = "Order 2024-05 for ACME";
            // Each Data property names a token and holds its pattern. Year has a group and stores
            // 2024, Word has none and stores the whole match, and None never matches and stores an
            // empty string.
            Run(context, new[] { Action("Parsing.RegexParser", new { Input = "[Text]", Data = new { Year = "(\\d{4})-\\d+", Word = "[a-z]+$", None = "xyz" } }) });

            Assert.Equal("2024", context["Year"].ToString());
            // A lower-case pattern matched an upper-case word, so matching ignores case.
            Assert.Equal("ACME", context["Word"].ToString());
            Assert.Equal("", context["None"].ToString());
        }

        [Fact]
        public void RegexPatternMultipleResultsWritesCsvJsonAndXml()
        {
            var context = new ActionContext();
            Run(context, new[]
            {
                Action("Parsing.RegexPatternMultipleResults", new
                {
                    Input = "#red #green #blue", RegexPatternMultiple = "#(\\w+)", FieldSeparator = "tab",
                    CSVTokenName = "Csv", JSONTokenName = "Json", XMLTokenName = "Tags"
                })
            });

            Assert.Equal("red\tgreen\tblue", context["Csv"].ToString());
            Assert.Equal("[\"red\",\"green\",\"blue\"]", context["Json"].ToString());
            // The root is the token name plus Root and each value is an element named after the
            // token. Line ends are normalized to the platform newline before comparing.
            Assert.Equal("<TagsRoot>\r\n  <Tags>red</Tags>\r\n  <Tags>green</Tags>\r\n  <Tags>blue</Tags>\r\n</TagsRoot>".Replace("\r\n", Environment.NewLine), context["Tags"].ToString());
        }

        [Fact]
        public void RegexReplacerTokenizesPatternsOnlyWhenAsked()
        {
            var context = new ActionContext();
            context["Word"] = "b";
            // TokenName in brackets still stores under Plain. The input is tokenized to wordb, but
            // the pattern stays a literal class of W, o, r and d, which case-insensitively
            // replaces w, o, r and d and keeps b, giving ----b.
            var rows = new[] { new { TokenName = "[Plain]", Input = "word[Word]", PatternValue = "[Word]", ReplaceValue = "-" } };
            Run(context, new[] { Action("Parsing.RegexReplacer", new { Data = rows }) });
            // With ApplyTokensOnPattern the pattern becomes b, so abc turns into a-c.
            Run(context, new[] { Action("Parsing.RegexReplacer", new { Data = new[] { new { TokenName = "Tokenized", Input = "abc", PatternValue = "[Word]", ReplaceValue = "-" } }, ApplyTokensOnPattern = true }) });

            Assert.Equal("----b", context["Plain"].ToString());
            Assert.Equal("a-c", context["Tokenized"].ToString());
        }
    }
}

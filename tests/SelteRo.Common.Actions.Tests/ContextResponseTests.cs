/*
 * Tests the Context, Response, Message and Redirect actions by running one action at a time and
 * checking the context or the returned result. UserTokens gives a context with User: and tmp:
 * prefixed keys and a numeric Order, which the export tests filter by prefix. JSON responses come
 * back as RawOutput with content, headers and an HTTP code. JSONP tests feed the callback through
 * a fake request on the static HttpContext.Current, restored to null in finally.
 */
using System.IO;
using System.Web;
using Newtonsoft.Json.Linq;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class ContextResponseTests
    {
        private static ActionContext UserTokens()
        {
            var context = new ActionContext();
            context["User:Name"] = "Ada";
            context["User:Mail"] = "ada@example.org";
            context["Order"] = 42;
            context["tmp:x"] = "1";
            return context;
        }

        [Fact]
        public void InjectDataSetsTokenizedValuesAndSkipsEmptyKeys()
        {
            var context = UserTokens();
            // Values are tokenized, and an entry with an empty key is skipped rather than stored.
            Run(context, new[] { Action("Context.InjectData", new { Data = new JObject { ["Greeting"] = "Hi [User:Name]", [""] = "skipped" } }) });

            Assert.Equal("Hi Ada", context["Greeting"].ToString());
            Assert.False(context.DataStore.ContainsKey(""));
        }

        [Fact]
        public void ContextToJsonArrayExportsIncludedPrefixes()
        {
            var context = UserTokens();
            // Include prefixes are separated by newlines and matched without regard to case, so
            // "user" matches User:Name. User:Mail is excluded and tmp:x is not included. The
            // number 42 is exported as the string "42", and the expected order matches the order
            // the keys were added.
            Run(context, new[] { Action("Context.ContextToJsonArray", new { IncludePrefixes = "user\nOrder", ExcludePrefixes = "User:Mail", StoreResultName = "Arr" }) });

            Assert.Equal("[{\"key\":\"User:Name\",\"value\":\"Ada\"},{\"key\":\"Order\",\"value\":\"42\"}]", context["Arr"].ToString());
        }

        [Theory]
        [InlineData(false, "{\"User:Name\":\"Ada\",\"User:Mail\":\"ada@example.org\",\"Order\":\"42\",\"User\":\"plain\",\"Cust:Addr:City\":\"Paris\"}")]
        [InlineData(true, "{\"User\":{\"Name\":\"Ada\",\"Mail\":\"ada@example.org\"},\"Order\":\"42\",\"Cust\":{\"Addr:City\":\"Paris\"}}")]
        public void ContextToJsonObjExportsFlatOrNested(bool nested, string json)
        {
            var context = UserTokens();
            context["User"] = "plain";
            context["Cust:Addr:City"] = "Paris";
            Run(context, new[] { Action("Context.ContextToJsonObj", new { ExcludePrefixes = "tmp", NestedObject = nested, StoreResultName = "Obj" }) });

            Assert.Equal(json, context["Obj"].ToString());
        }

        [Theory]
        [InlineData("Context.ContextToJsonArray")]
        [InlineData("Context.ContextToJsonObj")]
        public void ContextExportsNeedAResultName(string type)
        {
            // Without StoreResultName both exports throw InternalException.
            Assert.Throws<InternalException>(() => Run(UserTokens(), new[] { Action(type) }));
        }

        [Theory]
        [InlineData("Response.JsonEntity", null, "{\"id\":\"2\",\"n\":\"ink\"}", "application/json")]
        [InlineData("Response.JsonEntity", "app.cb", "app.cb({\"id\":\"2\",\"n\":\"ink\"})", "application/javascript")]
        [InlineData("Response.JsonEntityList", null, "[{\"id\":\"2\",\"n\":\"ink\"}]", "application/json")]
        [InlineData("Response.JsonEntityList", "cb", "cb([{\"id\":\"2\",\"n\":\"ink\"}])", "application/javascript")]
        [InlineData("Response.JsonEntityList", "alert(1)", "[{\"id\":\"2\",\"n\":\"ink\"}]", "application/json")]
        [InlineData("Response.JsonObject", null, "{\"n\":\"Ada \\\"A\\\"\"}", "application/json")]
        [InlineData("Response.JsonObject", "my.fn", "my.fn({\"n\":\"Ada \\\"A\\\"\"})", "application/javascript")]
        public void JsonResponsesWrapJsonpCallbacks(string type, string callback, string content, string contentType)
        {
            var context = new ActionContext();
            context["Want"] = "2";
            context["Who"] = "Ada \"A\"";
            Run(context, new[] { Action("Entities.LoadFromJson", new { EntityName = "Items", JsonModel = "[{\"id\":1,\"n\":\"pen\"},{\"id\":2,\"n\":\"ink\"}]" }) });
            // When callback is null the query becomes "callback=" with an empty value.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", "callback=" + callback), new HttpResponse(new StringWriter()));
            try
            {
                var result = (RawOutput)Run(context, new[]
                {
                    Action(type, new { EntityName = "Items", Criteria = new { id = "[Want]" }, Fields = new { n = "[Who]" }, Headers = new { }, AllowJsonp = callback != null, HttpCode = "200" })
                });

                Assert.Equal(content, result.Content);
                Assert.Equal(contentType, result.Headers["Content-Type"]);
                Assert.Equal("200", result.HttpCode);
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        [Theory]
        [InlineData("Response.JsonEntity")]
        [InlineData("Response.JsonEntityList")]
        public void EntityResponsesOfAMissingListAreNull(string type)
        {
            // An unknown entity list gives the literal content "null", not an exception.
            var result = (RawOutput)Run(new ActionContext(), new[] { Action(type, new { EntityName = "Nope", Headers = new { }, Criteria = new { } }) });

            Assert.Equal("null", result.Content);
        }

        [Fact]
        public void RawResponsePassesTokenizedContent()
        {
            var context = UserTokens();
            var result = (RawOutput)Run(context, new[] { Action("Response.RawResponse", new { Content = "<b>[User:Name]</b>", Headers = new { X = "1" }, HttpCode = "202" }) });

            // Only Content is tokenized here; the header and HTTP code pass through as given.
            Assert.Equal("<b>Ada</b>|1|202", result.Content + "|" + result.Headers["X"] + "|" + result.HttpCode);
        }

        [Fact]
        public void ShowToastBuildsTheToastScript()
        {
            var result = (ExecuteJavascript)Run(UserTokens(), new[]
            {
                Action("Message.ShowToast", new { Heading = "Hi [User:Name]", Message = "Saved", Icon = "success", AllowToastClose = "true", HideTime = "3000", CallBackJsCode = "done();" })
            });

            // The toast data gets defaults: loader false, stack 5 and position bottom-right.
            // HideTime "3000" becomes the number 3000 and "true" a boolean, the callback code is
            // wrapped in a function, and the message in {text:...}.
            Assert.Contains("var data = {\"heading\":\"Hi Ada\",\"allowToastClose\":true,\"loader\":false,\"hideAfter\":3000,\"stack\":5,\"position\":\"bottom-right\"", result.JsCode);
            Assert.Contains("\"icon\":\"success\"", result.JsCode);
            Assert.Contains("function() { done(); }", result.JsCode);
            Assert.Contains("if(5 > 0)", result.JsCode);
            Assert.Contains("{text:\"Saved\"}", result.JsCode);
        }

        [Fact]
        public void ShowToastAndContinueLetsTheListGoOn()
        {
            var context = UserTokens();
            var result = Run(context, new[]
            {
                Action("Message.ShowToastAndContinue", new { Heading = "Step", Icon = "default", HideTime = "soon" }),
                Action("Context.InjectData", new { Data = new { After = "yes" } })
            });

            var toast = ((ActionResultAndContinue)result).Unwrap<ExecuteJavascript>();
            // An unparseable HideTime falls back to 1000, and the "default" icon is left out of
            // the data.
            Assert.Contains("\"hideAfter\":1000", toast.JsCode);
            Assert.DoesNotContain("icon", toast.JsCode);
            Assert.Equal("yes", context["After"].ToString());
        }

        [Theory]
        [InlineData(true, "https://example.org/s?q=a%26b%20c")]
        [InlineData(false, "https://example.org/s?q=a&b c")]
        public void RedirectToUrlActionEscapesTokensWhenAsked(bool escape, string url)
        {
            var context = new ActionContext();
            context["Q"] = "a&b c";
            var result = (RedirectToUrl)Run(context, new[] { Action("Redirect.RedirectToUrlAction", new { Url = "https://example.org/s?q=[Q]", EscapeUrl = escape, OpenInNewTab = true, PopupTitle = "T [Q]" }) });

            Assert.Equal(url, result.Url);
            Assert.Equal(true, result.Options["newTab"]);
            // PopupTitle is tokenized but not escaped, even when EscapeUrl is on.
            Assert.Equal("T a&b c", result.Options["popupTitle"]);
            // An empty Url produces a null result.
            Assert.Null(Run(context, new[] { Action("Redirect.RedirectToUrlAction", new { Url = "" }) }));
        }
    }
}

/*
 * Tests the Code and Debug actions against a bare ActionContext: how ApplyTokens expands tokens,
 * how ExecuteJsCode returns a script and whether the list continues, how ExecuteToken resolves
 * site objects, and what the log actions record. Each test runs an action list and then inspects
 * the context's DataStore or LogEntries.
 */
using System.Linq;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Logging;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class CodeTests
    {
        [Fact]
        public void ApplyTokensRecursesAndTokenizesNames()
        {
            var context = new ActionContext();
            context["Inner"] = "deep";
            context["Outer"] = "[Inner]";
            context["Which"] = "Target";
            // RecursionCount 0 expands "[[Which]]" once, giving "[Target]", and stops there.
            // RecursionCount 1 allows a second pass: "[Outer]" becomes "[Inner]" and then "deep".
            // In the last action, with TokenizeTokenNames, the key "[Which]" is expanded to
            // "Target" before the value is stored.
            Run(context, new[]
            {
                Action("Code.ApplyTokens", new { Tokens = new { Once = "[[Which]]" }, RecursionCount = 0 }),
                Action("Code.ApplyTokens", new { Tokens = new { Twice = "[Outer]" }, RecursionCount = 1 }),
                Action("Code.ApplyTokens", new { Tokens = new { Named_Which = "v" }, TokenizeTokenNames = true }),
                Action("Code.ApplyTokens", new { Tokens = new[] { new { Key = "[Which]", Value = "set" } }, TokenizeTokenNames = true })
            });

            Assert.Equal("[Target]", context["Once"].ToString());
            Assert.Equal("deep", context["Twice"].ToString());
            Assert.Equal("set", context["Target"].ToString());
        }

        [Fact]
        public void ExecuteJsCodeReturnsTheScriptAndTheContinueVariantGoesOn()
        {
            var context = new ActionContext();
            context["Name"] = "Ada";
            // The plain ExecuteJsCode result ends the list, so Code.Notes after it has no effect
            // on the result.
            var stop = Run(context, new[] { Action("Code.ExecuteJsCode", new { JavascriptCode = "greet('[Name]')" }), Action("Code.Notes") });
            // The continue variant lets the following ExecuteToken run, which is what stores
            // "xAda" under After.
            var goOn = Run(context, new[] { Action("Code.ExecuteJsCodeAndContinue", new { JavascriptCode = "a()" }), Action("Code.ExecuteToken", new { Token = "x[Name]", OutputTokenName = "After" }) });

            Assert.Contains("greet('Ada')", ((ExecuteJavascript)stop).JsCode);
            Assert.Contains("a()", ((ActionResultAndContinue)goOn).Unwrap<ExecuteJavascript>().JsCode);
            Assert.Equal("xAda", context["After"].ToString());
        }

        [Fact]
        public void ExecuteTokenReadsSiteObjects()
        {
            var context = new ActionContext { User = new DotNetNuke.Entities.Users.UserInfo { DisplayName = "Ada" } };
            // An unknown user property stays as literal token text. The second ExecuteToken has no
            // OutputTokenName and stores nothing, so only Who lands in the DataStore.
            Run(context, new[] { Action("Code.ExecuteToken", new { Token = "[User:DisplayName]/[User:Nothing]", OutputTokenName = "Who" }), Action("Code.ExecuteToken", new { Token = "unused" }) });

            Assert.Equal("Ada/[User:Nothing]", context["Who"].ToString());
            Assert.Single(context.DataStore);
        }

        [Fact]
        public void LogActionsWriteToTheContextLog()
        {
            var context = new ActionContext();
            context["Id"] = "7";
            Run(context, new[] { Action("Debug.LogDebug", new { Message = "debug [Id]" }), Action("Debug.LogError", new { Message = "error [Id]" }) });

            // LogEntries pairs each level with its tokenized message, in the order the actions
            // ran.
            Assert.Equal(new[] { eLogLevel.DEBUG, eLogLevel.ERROR }, context.LogEntries.Select(e => e.Key).ToArray());
            Assert.Equal(new[] { "debug 7", "error 7" }, context.LogEntries.Select(e => e.Value).ToArray());
        }
    }
}

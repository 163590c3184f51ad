/*
 * Runs the Flow actions (ExecuteActions, ExecuteActionsAsync, LoopActions, StopExecution, Wait)
 * through Workflow.Run on an ActionContext and checks what they leave behind: tokens, the returned
 * result, log entries and CurrentException. Code.ApplyTokens records which steps ran and
 * Flow.ThrowException makes a step fail, so each test can tell where a list stopped and whether
 * error handlers ran.
 */
using System;
using System.Diagnostics;
using System.Threading;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using SelteRo.Common.Actions.Result;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class FlowTests
    {
        /// <summary>
        /// The value is tokenized, so "[Count]a" appends to the current Count.
        /// </summary>
        private static object SetToken(string name, string value) => Action("Code.ApplyTokens", new { Tokens = new[] { new { Key = name, Value = value } } });

        /// <summary>
        /// The admin message becomes the exception's Message and "Sorry" its UserMessage.
        /// </summary>
        private static object Throw(string message) => Action("Flow.ThrowException", new { AdminMessage = message, FriendlyMessage = "Sorry" });

        [Fact]
        public void ExecuteActionsRunsOnErrorWithTheFailure()
        {
            var context = new ActionContext();
            // The throw skips "After"; OnError runs, and the result of its last action, the
            // JavaScript one, is returned.
            var result = Run(context, new[]
            {
                Action("Flow.ExecuteActions", new
                {
                    ActionList = new[] { SetToken("Before", "1"), Throw("broken [Before]"), SetToken("After", "1") },
                    OnError = new[] { SetToken("Handled", "yes"), Action("Code.ExecuteJsCode", new { JavascriptCode = "alert(1)" }) }
                })
            });

            Assert.IsType<ExecuteJavascript>(result);
            Assert.Equal("yes", context["Handled"].ToString());
            Assert.Null(context["After"]);
            // The admin message was tokenized at throw time: "broken [Before]" becomes "broken 1".
            Assert.Equal("broken 1", context.CurrentException.Message);
        }

        [Fact]
        public void ExecuteActionsWithoutOnErrorRethrows()
        {
            var ex = Assert.Throws<InternalException>(() => Run(new ActionContext(), new[] { Action("Flow.ExecuteActions", new { ActionList = new[] { Throw("bad") } }) }));
            Assert.Equal("Sorry", ex.UserMessage);
        }

        [Fact]
        public void ExecuteActionsAsyncRunsInTheBackground()
        {
            var context = new ActionContext();
            // Run returns null at once while the list keeps running; the loop below polls for up
            // to five seconds.
            var result = Run(context, new[] { Action("Flow.ExecuteActionsAsync", new { ActionList = new[] { Action("Flow.Wait", new { TimeMs = "50" }), SetToken("Done", "yes") } }) });

            Assert.Null(result);
            var watch = Stopwatch.StartNew();
            while (context["Done"] == null && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
            }
            Assert.Equal("yes", context["Done"]?.ToString());
        }

        [Fact]
        public void LoopActionsStopsAtCountOrCondition()
        {
            var context = new ActionContext();
            context["Count"] = "";
            // The first loop runs three times ("aaa"); the second repeats while its loop number is
            // below 3 and runs twice ("bb").
            Run(context, new[]
            {
                Action("Flow.LoopActions", new { BaseNameToken = "A", Repetitions = "3", ActionList = new[] { SetToken("Count", "[Count]a") } }),
                Action("Flow.LoopActions", new { BaseNameToken = "B", EndCondition = "[B:CurrentLoopNumber] < 3", ActionList = new[] { SetToken("Count", "[Count]b") } })
            });

            Assert.Equal("aaabb", context["Count"].ToString());
            // The loop's CurrentLoopNumber token is removed once it ends.
            Assert.False(context.DataStore.ContainsKey("A:CurrentLoopNumber"));
        }

        [Theory]
        [InlineData(0, "x", "y")]
        [InlineData("NoPreserve", "", null)]
        [InlineData("2", "x", null)]
        public void LoopActionsCopiesTokensByContextBehavior(object behavior, string kept, string created)
        {
            var context = new ActionContext();
            context["Kept"] = "";
            Run(context, new[] { Action("Flow.LoopActions", new { BaseNameToken = "L", Repetitions = "1", ContextBehavior = behavior, ActionList = new[] { SetToken("Kept", "x"), SetToken("Created", "y") } }) });

            Assert.Equal(kept, context["Kept"].ToString());
            Assert.Equal(created, context["Created"]?.ToString());
        }

        [Fact]
        public void LoopActionsRefusesBadSettings()
        {
            // A loop with no BaseNameToken is refused, and "two" cannot be parsed as a count.
            Assert.Throws<InternalException>(() => Run(new ActionContext(), new[] { Action("Flow.LoopActions", new { Repetitions = "2" }) }));
            var ex = Assert.Throws<InternalException>(() => Run(new ActionContext(), new[] { Action("Flow.LoopActions", new { BaseNameToken = "L", Repetitions = "two" }) }));
            Assert.Contains("could not be parsed", ex.Message);
        }

        [Fact]
        public void LoopActionsOnErrorEndsOrContinues()
        {
            var context = new ActionContext();
            var body = new[] { Action("Debug.LogDebug", new { Message = "pass [C:CurrentLoopNumber]" }), Throw("fail") };
            // Loop C logs and fails three times but continues (3 entries); loop E logs once, then
            // its OnError stop ends the whole run, giving NoOp and 4 entries in all.
            var result = Run(context, new[]
            {
                Action("Flow.LoopActions", new { BaseNameToken = "C", Repetitions = "3", ContinueOnError = true, ActionList = body }),
                Action("Flow.LoopActions", new { BaseNameToken = "E", Repetitions = "3", ActionList = body, OnError = new[] { Action("Flow.StopExecution") } })
            });

            Assert.IsType<NoOp>(result);
            Assert.Equal(4, context.LogEntries.Count);
            Assert.False(context.DataStore.ContainsKey("E:CurrentLoopNumber"));

            // With no OnError of its own, the loop's failure reaches the outer OnError; both runs
            // are caught and CurrentException stays "fail".
            var caught = Action("Flow.ExecuteActions", new { ActionList = new[] { Action("Flow.LoopActions", new { BaseNameToken = "R", Repetitions = "1", ActionList = body }) }, OnError = new[] { SetToken("Caught", "yes") } });
            Run(context, new[] { caught, caught });
            Assert.Equal("fail", context.CurrentException.Message);
        }

        [Fact]
        public void StopExecutionEndsTheList()
        {
            var context = new ActionContext();
            var result = Run(context, new[] { Action("Flow.StopExecution"), SetToken("After", "1") });

            Assert.IsType<NoOp>(result);
            Assert.Null(context["After"]);
        }

        [Fact]
        public void WaitSleepsOnlyForAValidTime()
        {
            var watch = Stopwatch.StartNew();
            // "soon" is no valid time, so only the first wait sleeps; 190 ms leaves room for timer
            // rounding.
            Run(new ActionContext(), new[] { Action("Flow.Wait", new { TimeMs = "200" }), Action("Flow.Wait", new { TimeMs = "soon" }) });
            Assert.InRange(watch.ElapsedMilliseconds, 190, 5000);
        }
    }
}

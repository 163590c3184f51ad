/*
 * Runs the configured action list on a thread-pool thread and returns at once, passing the
 * request's HttpContext to that thread.
 */
using System;
using SelteRo.Common;
using System.Web;
using System.Threading;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Flow
{
    public class ExecuteActionsAsync : IActionImpl
    {
        [ActionParameter(Scope = eActionParameterScope.OnlyActionEvent, ApplyTokens = false)]
        public ActionEvent ActionList { get; set; }

        public IActionResult Execute(ActionContext context)
        {
            // Captured on the request thread; pool threads start without it.
            var ctx = HttpContext.Current;
            ThreadPool.QueueUserWorkItem((t) =>
		    {
                try
                {
                    HttpContext.Current = ctx;
                    ActionList?.Execute(context);
                }
                catch (Exception ex)
                {
                    // No caller awaits the work, so failures go to the context.
                    context.OnError(null, ex);
                }
            });

            return null;
        }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }
    }
}

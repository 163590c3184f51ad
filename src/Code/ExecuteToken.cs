/*
 * Evaluates the Token text with server-side token context taken from the action context's module,
 * user, portal and page. If OutputTokenName is set, it stores the resulting string in the context
 * under that name. Execute always returns null, so the action's only effect is that context entry.
 */
using SelteRo.Common;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System.ComponentModel.DataAnnotations;

namespace SelteRo.Common.Actions.Code
{
    public class ExecuteToken : IActionImpl
    {
        [ActionParameter]
        public string Token { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string OutputTokenName { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            var result = GetResult(context);
            // With a null or empty name, the result is still computed but then discarded.
            if (!OutputTokenName.IsNullOrEmpty())
            {
                context[OutputTokenName] = result;
            }
            return null;
        }

        private string GetResult(ActionContext context)
        {
            return context.ApplyAllTokens(Token, new TokenParameters()
            {
                Context= TokenUtil.eTokenContext.Server,
                Module = context.Module,
                User = context.User,
                Portal = context.Portal,
                Page= context.Page
            });
        }
    }
}

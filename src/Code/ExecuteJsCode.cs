/*
 * Returns a result that carries JavaScript built from the tokenized JavascriptCode parameter, for
 * the action's caller to run.
 */
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Code
{
    public class ExecuteJsCode : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string JavascriptCode { get; set; }

        public virtual void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public virtual IActionResult Execute(ActionContext context)
        {
            // The code is wrapped in try/catch, so a script error goes to console.log instead of
            // halting the surrounding script.
            return new ExecuteJavascript
            {
                JsCode = @"
                try{
                    " + JavascriptCode + @"
                }
                catch(e){
                    console.log('Execute JsCode Action Error' + e)
                }"
            };
        }
    }
}

/*
 * Builds a JavaScript snippet that shows a toast message through a $.toast function on the page
 * and returns it as an ExecuteJavascript result. Option values are collected into a dictionary
 * with defaults for empty settings, serialized to JSON, and embedded along with the message text
 * and callback code. The snippet catches script errors and writes them to the browser console.
 */
using System;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;

namespace SelteRo.Common.Actions.Message
{
    public class ShowToast : IActionImpl
    {
        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string Heading { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string Message { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string Icon { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string BgColor { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string Transition { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public bool AllowToastClose { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string CallBackJsCode { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string HideTime { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string Stack { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string ToastPosition { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string TextAlignment { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public bool ShowLoader { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string LoaderColor { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public bool ContinueExecution { get; set; }

        public virtual void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public virtual IActionResult Execute(ActionContext context)
        {
            int intHideTime;
            // Text that is not an integer falls back to 1000; for example, "abc" gives 1000 and
            // "3000" gives 3000.
            intHideTime = int.TryParse(HideTime, out intHideTime) ? intHideTime : 1000;

            int intStack;
            // Text that is not an integer falls back to a stack of 5.
            intStack = int.TryParse(Stack, out intStack) ? intStack : 5;

            // Empty position, alignment and loader color fall back to fixed defaults, and a blank
            // Transition is sent as an empty string.
            var jsonParams = new Dictionary<string, object>
            {
                ["heading"] = Heading,
                ["allowToastClose"] = AllowToastClose,
                ["loader"] = ShowLoader,
                ["hideAfter"] = intHideTime,
                ["stack"] = intStack,
                ["position"] = ToastPosition.IsNullOrEmpty() ? "bottom-right" : ToastPosition,
                ["textAlign"] = TextAlignment.IsNullOrEmpty() ? "left" : TextAlignment,
                ["loaderBg"] = LoaderColor.IsNullOrEmpty() ? "#9EC600" : LoaderColor,
                ["showHideTransition"] = String.IsNullOrWhiteSpace(Transition) ? "" : Transition
            };

            // An empty Icon, or the value "default", sends no icon option at all.
            if (!Icon.IsNullOrEmpty() && Icon != "default")
                jsonParams["icon"] = Icon;

            // The background color is sent only when set, so it is otherwise left out of the
            // options.
            if (!BgColor.IsNullOrEmpty())
                jsonParams["bgColor"] = BgColor;

            var res = new ExecuteJavascript();

            // Placeholder 0 is the options JSON, and 1 is the callback, inserted as raw code, so
            // it must be valid JavaScript. Placeholder 2 is the message length, and 3 is the
            // message as a JSON string. Text is added only for a non-empty message; "Saved" gives
            // length 5 and text "Saved". Doubled braces are literal braces for String.Format.
            res.JsCode = String.Format(@"
                try{{
                var data = {0};
                data.afterHidden = function() {{ {1} }};

                if({2} > 0){{
                    $.extend(data, {{text: $.extend(data, {{text:{3}}})}});
                }}
                
                $.toast(data);
                }}
                catch(e){{
                    console.log('Show toast message failed. Details: ' + e)
                }}", JsonUtil.SerializeObject(jsonParams, false),
                CallBackJsCode, this.Message?.Length ?? 0, JsonUtil.SerializeObject(Message ?? "", false)
            );

            // The result is never null, so an enclosing LoopActions stops after showing the toast.
            return res;
        }
    }
}

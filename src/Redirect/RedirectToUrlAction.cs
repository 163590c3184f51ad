/*
 * Redirects to a configured URL after applying tokens to it, and returns the popup, new-tab and
 * force-download choices as options alongside the URL.
 */
using System.Web;
using System.Web.UI;
using DotNetNuke.Common;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.Redirect
{
    public class RedirectToUrlAction : IActionImpl
    {
        /// <summary>
        /// Tokens are not applied when the parameter is bound. Execute applies them itself so it
        /// can choose whether token values are escaped.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = false)]
        public string Url { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public bool EscapeUrl { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public bool OpenInPopup { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = true)]
        public string PopupTitle { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public bool OpenInNewTab { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public bool ForceDownload { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {

        }

        public IActionResult Execute(ActionContext context)
        {
            // An empty URL yields no result, so no redirect happens.
            if (string.IsNullOrEmpty(Url)) return null;

            // With EscapeUrl set, token values are inserted in escaped form; otherwise they are
            // inserted as they are. Url is overwritten, so the resolved value stays on this
            // instance.
            if (EscapeUrl)
            {
                Url = context.ApplyAllTokens(Url, new TokenParameters(context)
                {
                    Context = TokenUtil.eTokenContext.Escape
                });
            }
            else 
            {
                Url = context.ApplyAllTokens(Url, new TokenParameters(context)
                {
                    Context = TokenUtil.eTokenContext.None
                });
            }
            return new RedirectToUrl()
            {
                Url = Url,
                Options = new SerializableDictionary<string, object>()
                {
                    {"popup", OpenInPopup},
                    {"popupTitle", PopupTitle},
                    {"newTab", OpenInNewTab},
                    {"forceDownload", ForceDownload},
                }
            };
        }
    }
}

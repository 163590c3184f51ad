/*
 * Returns the configured content, headers and status code unchanged as a raw HTTP response. The
 * content and status code are marked for token application when the parameters are bound; the
 * headers are not.
 */
using System.Collections.Generic;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Response
{
    public class RawResponse : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string Content { get; set; }

        [ActionParameter(ApplyTokens = false)]
        public IDictionary<string, string> Headers { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string HttpCode { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            return new RawOutput()
            {
                Headers = Headers,
                Content = Content, 
                HttpCode = HttpCode
            };
        }
    }
}

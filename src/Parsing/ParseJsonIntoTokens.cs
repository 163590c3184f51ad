/*
 * Parses a JSON string into context tokens named under a base token name by handing both to
 * TokenUtil.GenerateJsonTokens.
 */
using System;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Logging;
using PlantAnApp.Lib.Helpers.Json;
using System.Web.UI;

namespace SelteRo.Common.Actions.Parsing
{
    public class ParseJsonIntoTokens: IActionImpl
    {
        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = true)]
        public string JsonString { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string BaseTokenName { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // An InternalException passes through unchanged. Any other failure is wrapped in one
            // whose message includes the whole JSON text.
            try
            {
                TokenUtil.GenerateJsonTokens(context, JsonString, BaseTokenName);
            }
            catch (InternalException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new InternalException("Invalid json " + JsonString, innerException: e);
            }

            return null;
        }
    }
}

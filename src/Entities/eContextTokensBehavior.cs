/*
 * Three choices for how context tokens are handled. UpdateAllTokens is 0, so it is the default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lib.Orm;

namespace SelteRo.Common.Actions.Entities
{
    public enum eContextTokensBehavior
    {
        UpdateAllTokens = 0,
        NoPreserve = 1,
        UpdateInitialContextTokens = 2
    }
}

/*
 * Three ways of giving validity, with Simple as the default value 0.
 */
using Newtonsoft.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization.Json;
using System.Web;

namespace SelteRo.Common.Actions.UserManagement
{
    /// <summary>
    /// The explicit numbers keep each member's value fixed if the members are reordered.
    /// </summary>
    public enum eValidityInputType {
        Simple = 0,
        DateTokens = 1,
        StartAndOffset = 2,
    }
}

/*
 * Chooses between a plain property, a list property and an object property.
 */
using Newtonsoft.Json;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lib.Orm;
using System.ComponentModel.DataAnnotations;

namespace SelteRo.Common.Actions.Entities
{
    public enum ePropType
    {
        Property = 0,
        ListProperty = 1,
        ObjectProperty = 2
    }
}

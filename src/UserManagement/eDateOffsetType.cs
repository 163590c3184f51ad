/*
 * Unit for a date offset, in minutes, hours or days.
 */
using Newtonsoft.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System.ComponentModel.DataAnnotations;

namespace SelteRo.Common.Actions.UserManagement
{
    /// <summary>
    /// Minute is 0, so an unset value means minutes.
    /// </summary>
    public enum eDateOffsetType { 
        Minute = 0,
        Hour = 1,
        Day = 2
    }
}

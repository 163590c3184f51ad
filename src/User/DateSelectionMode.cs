/*
 * Five ways of choosing dates, with OffsetFromNow as the default value 0.
 */
using System.Web;

namespace SelteRo.Common.Actions.User
{
    public enum DateSelectionMode
    {
        OffsetFromNow = 0,
        DatePickers = 1,
        DateWithOffset = 2,
        DateTokens = 3,
        ExtendFromCurrent = 4
    }
}

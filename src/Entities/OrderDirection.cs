/*
 * Sort direction, with Ascending as the zero value and so the default.
 */
using System.Web;

namespace SelteRo.Common.Actions.Entities
{
    public enum OrderDirection
    {
        Ascending = 0,
        Descending = 1
    }
}

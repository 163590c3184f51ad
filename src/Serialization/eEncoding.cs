/*
 * Selects UTF-8, UTF-16 or UTF-32, with UTF8 as the default value 0.
 */
using System.Web;

namespace SelteRo.Common.Actions.Serialization
{
    public enum eEncoding
    {
        UTF8 = 0,
        UTF16 = 1,
        UTF32 = 2
    }
}

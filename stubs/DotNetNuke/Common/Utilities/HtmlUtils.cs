// Stand-in for the host platform's HTML helpers (DotNetNuke).
using System.Text.RegularExpressions;

namespace DotNetNuke.Common.Utilities
{
    public static class HtmlUtils
    {
        /// <summary>
        /// Removes runs of white space, or with retainSpace puts one space in place of each.
        /// </summary>
        public static string StripWhiteSpace(string html, bool retainSpace)
        {
            return html == null ? null : Regex.Replace(html, @"\s+", retainSpace ? " " : "");
        }
    }
}

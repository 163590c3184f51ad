using System.Text.RegularExpressions;
using System.Web;

namespace SelteRo.Common
{
    public static class HtmlUtils
    {
        /// <summary>
        /// The text of HTML: line breaks and the ends of paragraphs, blocks, list items and rows
        /// become new lines, scripts and styles are dropped, other tags removed and entities
        /// decoded. Text without tags keeps its lines.
        /// </summary>
        public static string ToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            var text = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|li|tr|h[1-6])\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", "");
            return HttpUtility.HtmlDecode(text);
        }
    }
}

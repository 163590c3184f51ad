// Stand-in for the application framework's data URL reader (PlantAnApp): content written as
// "data:<type>/<subType>;base64,<content>".
using System.Text.RegularExpressions;

namespace PlantAnApp.Lib.Helpers.IO
{
    public class Base64ContentString
    {
        public Base64ContentString(string value)
        {
            var match = Regex.Match(value ?? "", @"^data:([\w.+-]+/[\w.+-]+);base64,(.*)$", RegexOptions.Singleline);
            IsValid = match.Success;
            if (IsValid)
            {
                MimeType = MimeUtils.MimeType.GetFromContentType(match.Groups[1].Value) ?? MimeUtils.MimeType.CreateUnknown(match.Groups[1].Value, "bin");
                Content = match.Groups[2].Value;
            }
        }

        public bool IsValid { get; }

        public MimeUtils.MimeType MimeType { get; }

        /// <summary>
        /// The base64 text.
        /// </summary>
        public string Content { get; }
    }
}

// Stand-in for the application framework's string and object helpers (PlantAnApp).
using System;
using System.Linq;

namespace PlantAnApp.Lib.Helpers.Types.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Splits and trims each part; with RemoveEmptyEntries, parts empty after trimming are dropped.
        /// </summary>
        public static string[] SplitAndTrim(this string value, char[] separators, StringSplitOptions options)
        {
            var parts = (value ?? "").Split(separators).Select(part => part.Trim());
            return (options == StringSplitOptions.RemoveEmptyEntries ? parts.Where(part => part.Length > 0) : parts).ToArray();
        }

        public static string[] SplitAndTrim(this string value, char separator, StringSplitOptions options)
        {
            return SplitAndTrim(value, new[] { separator }, options);
        }

        public static string ToStringOrDefault(this object value, string defaultValue = "")
        {
            return value?.ToString() ?? defaultValue;
        }

        /// <summary>
        /// The text converted to T; text that is empty or does not convert gives the default.
        /// </summary>
        public static T Cast<T>(this string value, T defaultValue = default(T))
        {
            try
            {
                return string.IsNullOrWhiteSpace(value) ? defaultValue : (T)ValueConverter.Convert(value.Trim(), typeof(T));
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }
    }
}

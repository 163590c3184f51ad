// Stand-in for the application framework's string and object helpers (PlantAnApp).
using System;

namespace PlantAnApp.Lib.Helpers.Types.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static string ToStringOrDefault(this object value, string defaultValue = "")
        {
            return value?.ToString() ?? defaultValue;
        }
    }
}

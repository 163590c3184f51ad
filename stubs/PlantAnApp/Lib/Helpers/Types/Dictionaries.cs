// Stand-in for the application framework's settings containers (PlantAnApp). Keys are compared
// without case, as the designer stores them.
using System;
using System.Collections.Generic;

namespace PlantAnApp.Lib.Helpers.Types
{
    /// <summary>
    /// The settings of an action type: plain text values.
    /// </summary>
    public class StringsDictionary : Dictionary<string, string>
    {
        public StringsDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public StringsDictionary(IDictionary<string, string> values)
            : base(values, StringComparer.OrdinalIgnoreCase)
        {
        }

        public T GetValue<T>(string key, T defaultValue = default(T))
        {
            return TryGetValue(key, out var value) && value != null ? (T)ValueConverter.Convert(value, typeof(T)) : defaultValue;
        }
    }

    /// <summary>
    /// The settings of one action, as the designer saved them: text, numbers, lists and nested
    /// settings.
    /// </summary>
    public class SettingsDictionary : Dictionary<string, object>
    {
        public SettingsDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public SettingsDictionary(IDictionary<string, object> values)
            : base(values ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase)
        {
        }

        public T GetValue<T>(string key, T defaultValue = default(T))
        {
            return TryGetValue(key, out var value) && value != null ? (T)ValueConverter.Convert(value, typeof(T)) : defaultValue;
        }

        /// <summary>
        /// A "field or expression" value is an expression when the designer saved the flag
        /// "&lt;key&gt;IsExpression" beside it.
        /// </summary>
        public bool IsExpression(string key)
        {
            return GetValue(key + "IsExpression", false);
        }
    }

    /// <summary>
    /// The rows of a grid setting, each a dictionary of column values.
    /// </summary>
    public class ListOfItems : List<Dictionary<string, object>>
    {
        public ListOfItems()
        {
        }

        public ListOfItems(IEnumerable<Dictionary<string, object>> rows)
            : base(rows)
        {
        }
    }

    /// <summary>
    /// A dictionary that results carry to the client as JSON.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

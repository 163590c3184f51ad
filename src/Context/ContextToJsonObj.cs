/*
 * Serializes a filtered view of the context's data store into JSON and stores it under an output
 * token. Keys are filtered by newline-separated include and exclude prefixes, and values are
 * flattened to strings. With NestedObject set, the flat map is regrouped by the part of each key
 * before its first colon. The stored result is either a flat object or a one-level nested object.
 */
using SelteRo.Common2.IoC;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SelteRo.Common.Actions.Context
{
    public class ContextToJsonObj : IoCInjectable, IActionImpl
    {
        #region IoC Services

        [IoCService]
        public IJsonService jsonService;

        #endregion IoC Services

        #region Parameters

        [ActionParameter(ApplyTokens = true)]
        public string IncludePrefixes { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string ExcludePrefixes { get; set; }

        /// <summary>
        /// When true, keys of the form "A:B" become properties of an object "A" rather than flat
        /// properties.
        /// </summary>
        [ActionParameter]
        public bool NestedObject { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string StoreResultName { get; set; }

        #endregion Parameters

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            if (StoreResultName.IsNullOrEmpty())
                throw new InternalException("No token name has been provided for the result.");

            // Setup default params
            var includePrefs = IncludePrefixes.IsNullOrEmpty() ? new List<string>() : IncludePrefixes.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var excludePrefs = ExcludePrefixes.IsNullOrEmpty() ? new List<string>() : ExcludePrefixes.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Insert KVPs
            var storeData = new Dictionary<string, string>();
            // Each value is either a string, for a key without a colon, or a Dictionary<string,
            // string> of sub-keys for a main key.
            var nestedData = new Dictionary<string, object>();

            // Values are reduced to text here, with null objects becoming empty strings, so both
            // output shapes carry only strings.
            foreach (var kvp in context.DataStore)
            {
                // Exclude prefix
                if (excludePrefs.Any(s => kvp.Key.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)))
                    continue;

                // Include prefix
                if (!includePrefs.Any() || includePrefs.Any(s => kvp.Key.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)))
                    storeData.Add(kvp.Key, kvp.Value.ValueObj?.ToString() ?? "");
            }

            if (NestedObject)
            {
                foreach (var key in storeData.Keys)
                {
                    // Only the first segment groups, so "A:B:C" becomes {"A":{"B:C":...}}.
                    var keys = key.Split(new[] { ':' }, 2);
                    string mainObjKey = keys[0];
                    string secondaryObjKey = keys.Length > 1 ? keys[1] : null;

                    // A plain key is dropped when the same name is also the prefix of colon keys,
                    // so "User" alongside "User:Name" yields only the nested object. Example:
                    // "User:Name"="Bob", "User:Id"="5", "Title"="X" gives
                    // {"User":{"Name":"Bob","Id":"5"},"Title":"X"}.
                    if ((nestedData.ContainsKey(mainObjKey) || storeData.Keys.Where(k => k.StartsWith(mainObjKey + ":")).Any()) && secondaryObjKey.IsNullOrEmpty())
                        continue;

                    if (secondaryObjKey.IsNullOrEmpty())
                    {
                        nestedData.Add(mainObjKey, storeData[mainObjKey]);
                    }
                    else if (nestedData.ContainsKey(mainObjKey))
                    {
                        // An entry reaching here always holds a dictionary, because a plain string
                        // is only added when no colon key shares its main key.
                        var secObj = nestedData[mainObjKey] as Dictionary<string, string>;
                        secObj.Add(secondaryObjKey, storeData[mainObjKey + ":" + secondaryObjKey]);
                        nestedData[mainObjKey] = secObj;
                    }
                    else
                    {
                        nestedData.Add(mainObjKey, (new Dictionary<string, string>() { { secondaryObjKey, storeData[mainObjKey + ":" + secondaryObjKey] } }));
                    }
                }
            }
            context[StoreResultName] = NestedObject ? jsonService.SerializeObject(nestedData) : jsonService.SerializeObject(storeData);
            return null;
        }
    }
}

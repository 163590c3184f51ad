/*
 * Serializes a filtered view of the context's data store into a JSON array of key/value objects
 * and stores it under an output token. Execute checks the output token name and builds
 * newline-separated include and exclude prefix lists. It then copies the matching entries and
 * writes the serialized text back into the context, returning no result.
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
    public class ContextToJsonArray : IoCInjectable, IActionImpl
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

        [ActionParameter(IsOutputToken = true)]
        public string StoreResultName { get; set; }

        #endregion Parameters

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // Failing before any work leaves the data store untouched when no output token is
            // named.
            if (StoreResultName.IsNullOrEmpty())
                throw new InternalException("No token name has been provided for the result.");

            // Setup default params
            var includePrefs = IncludePrefixes.IsNullOrEmpty() ? new List<string>() : IncludePrefixes.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var excludePrefs = ExcludePrefixes.IsNullOrEmpty() ? new List<string>() : ExcludePrefixes.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Insert KVPs
            var storeData = new Dictionary<string, ContextField>();
            // Prefix tests ignore case, and exclusion wins over inclusion; an empty include list
            // admits every key. With include "User:" and exclude "User:Pass", "user:Name" is kept
            // while "User:Password" and "Title" are dropped.
            foreach (var kvp in context.DataStore)
            {
                // Exclude prefix
                if (excludePrefs.Any(s => kvp.Key.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)))
                    continue;

                // Include prefix
                if (!includePrefs.Any() || includePrefs.Any(s => kvp.Key.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)))
                    storeData.Add(kvp.Key, kvp.Value);
            }

            // Each element has the form {key, value}, where value is the stored object's
            // ToString() text, or an empty string when the object is null.
            context[StoreResultName] = jsonService.SerializeObject(storeData.Select(kvp => new { key = kvp.Key, value = kvp.Value.ValueObj?.ToString() ?? "" }));
            return null;
        }
    }
}

// Stand-in for the application framework's execution context (PlantAnApp): the tokens, entity
// lists, users and site objects one workflow run works on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using PlantAnApp.Logging;
using SelteRo.Common;

namespace PlantAnApp.Lib.Helpers.Types
{
    public class ActionContext
    {
        public ActionContext()
        {
            DataStore = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase);
            Entities = new Dictionary<string, ContextCollection>(StringComparer.OrdinalIgnoreCase);
            Users = new List<int>();
            Settings = new SettingsDictionary();
            LogEntries = new List<KeyValuePair<eLogLevel, string>>();
            Culture = CultureInfo.CurrentCulture;
        }

        public IDictionary<string, ContextField> DataStore { get; private set; }

        public IDictionary<string, ContextCollection> Entities { get; private set; }

        /// <summary>
        /// Ids of the users the workflow acts on, beside the current User.
        /// </summary>
        public IList<int> Users { get; private set; }

        public UserInfo User { get; set; }

        public PortalSettings Portal { get; set; }

        public PortalSettings PortalSettings
        {
            get { return Portal; }
            set { Portal = value; }
        }

        public TabInfo Page { get; set; }

        public ModuleInfo Module { get; set; }

        public AppInfo AppInfo { get; set; }

        public CultureInfo Culture { get; set; }

        public bool IsDebug { get; set; }

        /// <summary>
        /// The settings of the app running the workflow.
        /// </summary>
        public SettingsDictionary Settings { get; set; }

        public Exception CurrentException { get; set; }

        public ContextEntity CurrentEntity { get; set; }

        public string CurrentEntityListName { get; set; }

        /// <summary>
        /// The entity list actions fall back to when they name none.
        /// </summary>
        public string DefaultEntity { get; set; }

        /// <summary>
        /// The log of the run; a fork writes to the same log.
        /// </summary>
        public IList<KeyValuePair<eLogLevel, string>> LogEntries { get; private set; }

        /// <summary>
        /// Reads the token's field; sets a field, or a plain value wrapped in a new field.
        /// </summary>
        public object this[string key]
        {
            get
            {
                return DataStore.TryGetValue(key, out var field) ? field : null;
            }
            set
            {
                DataStore[key] = value as ContextField ?? new ContextField { Name = key, ValueObj = value };
            }
        }

        /// <summary>
        /// A copy whose tokens, entity lists and users can change without touching this context.
        /// </summary>
        public ActionContext Fork()
        {
            var fork = (ActionContext)MemberwiseClone();
            fork.DataStore = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in DataStore)
            {
                fork.DataStore[kvp.Key] = kvp.Value?.Clone();
            }
            fork.Entities = new Dictionary<string, ContextCollection>(Entities, StringComparer.OrdinalIgnoreCase);
            fork.Users = new List<int>(Users);
            return fork;
        }

        public string ApplyAllTokens(string text, ModuleInfo module = null)
        {
            return TokenUtil.Tokenize(text, new TokenParameters(this) { Module = module ?? Module });
        }

        public string ApplyAllTokensEncodeSql(string text)
        {
            return TokenUtil.Tokenize(text, this, TokenUtil.eTokenContext.Sql);
        }

        public void Log(eLogLevel level, string message, params object[] args)
        {
            LogEntries.Add(new KeyValuePair<eLogLevel, string>(level, args == null || args.Length == 0 ? message : string.Format(message, args)));
        }

        public void Log(eLogLevel level, Func<string> message)
        {
            Log(level, message());
        }

        /// <summary>
        /// Reports an error raised where no caller can catch it, such as in background work.
        /// </summary>
        public void OnError(object sender, Exception ex)
        {
            CurrentException = ex;
            Log(eLogLevel.ERROR, ex.ToString());
        }

        /// <summary>
        /// Runs the error actions and returns the first result; with no actions, or none
        /// returning a result, the exception is thrown on.
        /// </summary>
        public IActionResult GetResultOrThrowException(IList<IActionInfoBase> onError, Exception ex)
        {
            CurrentException = ex;
            foreach (var action in onError ?? new List<IActionInfoBase>())
            {
                var result = action.Execute(this);
                if (result != null)
                {
                    return result;
                }
            }

            if (onError != null && onError.Count > 0)
            {
                return null;
            }

            throw ex;
        }

        /// <summary>
        /// The form field type of a token, such as "open-email"; empty when it has none.
        /// </summary>
        public string GetFieldType(string key)
        {
            return DataStore.TryGetValue(key, out var field) && field?.Data != null && field.Data.TryGetValue("InputTypeStr", out var type)
                ? type?.ToString() ?? ""
                : "";
        }

        /// <summary>
        /// The value of the first form field of the given type; null when the form has none.
        /// </summary>
        public string GetValueByFieldType(string fieldType)
        {
            return DataStore.Values.FirstOrDefault(field => field?.Data != null && field.Data.TryGetValue("InputTypeStr", out var type)
                && string.Equals(type?.ToString(), fieldType, StringComparison.OrdinalIgnoreCase))?.ToString();
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using PlantAnApp.Lib.Helpers.Types;
using SelteRo.Common2;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using PlantAnApp.Logging;
using DotNetNuke.Abstractions.Logging;
using DotNetNuke.Services.Log.EventLog;

namespace SelteRo.Common.Actions.Debugging
{
    public class LogEvent : IoCInjectable, IActionImpl
    {
        [IoCService]
        private IEventLogService eventLogService { get; set; }

        /// <summary>
        /// Type of event to be logged
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public eEventLogType EventType { get; set; }

        /// <summary>
        /// The UserID associated with the Log. Supports tokens
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public Int32 UserID { get; set; }

        /// <summary>
        /// An array of log properties with their name and values.
        /// Each log property value tokens should be applied.
        /// The primary URL to provide is PortalAlias.Url (example of value: {PortalAlias.Url})
        /// </summary>
        [ActionParameter(ApplyTokens = false)]
        public IList<KeyValuePair<string, string>> LogProperties { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings) { }

        public IActionResult Execute(ActionContext context)
        {
            // The event type's enum name is used as the log type key.
            ILogInfo log = new LogInfo() {LogTypeKey = EventType.ToString()};
            
            // UserID is always recorded, even when it is zero or negative.
            log.AddProperty("UserID", UserID.ToString());
            
            foreach (var logProperty in LogProperties)
            {
                // Keys and values are tokenized per entry because the parameter is marked
                // ApplyTokens = false.
                var key = context.ApplyAllTokens(logProperty.Key);
                var value = context.ApplyAllTokens(logProperty.Value);
                log.AddProperty(key, value);
            }

            // Without portal settings the entry is logged with portal ID -1.
            log.LogPortalId = context.PortalSettings?.PortalId ?? -1;
            
            ((IEventLogger)eventLogService).AddLog(log);

            return null;
        }
    }
}

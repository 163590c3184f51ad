// Stand-in for the host platform's event log (DotNetNuke): entries are kept in memory for this
// process.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Abstractions.Logging;

namespace DotNetNuke.Services.Log.EventLog
{
    public class LogInfo : ILogInfo
    {
        public string LogTypeKey { get; set; }

        public int LogPortalId { get; set; } = -1;

        public string LogPortalName { get; set; }

        public int LogUserId { get; set; } = -1;

        public string LogUserName { get; set; }

        public IList<KeyValuePair<string, string>> LogProperties { get; } = new List<KeyValuePair<string, string>>();

        public void AddProperty(string propertyName, string propertyValue)
        {
            LogProperties.Add(new KeyValuePair<string, string>(propertyName, propertyValue));
        }
    }

    public class LogController : IEventLogger
    {
        private static readonly ConcurrentQueue<ILogInfo> Entries = new ConcurrentQueue<ILogInfo>();

        /// <summary>
        /// Every entry is kept, whatever its type, while the platform logs only the types enabled
        /// in its log settings.
        /// </summary>
        public void AddLog(ILogInfo logInfo)
        {
            Entries.Enqueue(logInfo);
        }

        public IList<ILogInfo> GetLogs(int portalId)
        {
            return Entries.Where(entry => entry.LogPortalId == portalId).ToList();
        }
    }
}

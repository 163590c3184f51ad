// Stand-in for the shared services library's event log service (SelteRo.Common2): writes to the
// host stand-in's event log.
using DotNetNuke.Abstractions.Logging;
using DotNetNuke.Services.Log.EventLog;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IEventLogService
    {
    }

    public class EventLogService : IEventLogService, IEventLogger
    {
        public void AddLog(ILogInfo logInfo)
        {
            new LogController().AddLog(logInfo);
        }
    }
}

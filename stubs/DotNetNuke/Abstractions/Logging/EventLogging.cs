// Stand-in for the host platform's event log contracts (DotNetNuke).
namespace DotNetNuke.Abstractions.Logging
{
    public interface ILogInfo
    {
        string LogTypeKey { get; set; }

        int LogPortalId { get; set; }

        void AddProperty(string propertyName, string propertyValue);
    }

    public enum EventLogType
    {
        PASSWORD_SENT_SUCCESS,
        PASSWORD_SENT_FAILURE
    }

    public interface IEventLogger
    {
        void AddLog(ILogInfo logInfo);
    }
}

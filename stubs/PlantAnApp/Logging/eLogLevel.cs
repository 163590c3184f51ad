// Stand-in for the application framework's log levels (PlantAnApp).
namespace PlantAnApp.Logging
{
    public enum eLogLevel
    {
        Trace = 0,
        DEBUG = 1,
        DEBUG_DS_LEVEL = 2,
        Info = 3,
        INFORMATION = Info,
        ERROR = 4,
        E = ERROR
    }
}

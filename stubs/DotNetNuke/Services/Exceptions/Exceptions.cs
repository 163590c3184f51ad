// Stand-in for the host platform's exception logging (DotNetNuke): the error goes to the trace
// output of this process.
using System;
using System.Diagnostics;

namespace DotNetNuke.Services.Exceptions
{
    public static class Exceptions
    {
        public static void LogException(Exception exc)
        {
            Trace.TraceError(exc.ToString());
        }
    }
}

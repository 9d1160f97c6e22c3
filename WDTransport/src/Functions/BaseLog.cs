using System;
using System.Diagnostics;
using System.Reflection;

namespace WDTransport.Functions
{
    /// <summary>
    /// A session's log until its owner sets other handlers: every message goes to the trace
    /// listeners.
    /// </summary>
    public class BaseLog : ILog
    {
        public BaseLog()
        {
            LogMessage = message => Trace.TraceInformation(message);
            LogError = message => Trace.TraceError(message);
            LogException = (method, ex, values) => Trace.TraceError("{0}: {1} {2}", method, ex,
                values == null ? string.Empty : string.Join(", ", values));
        }

        public LogMessageHandler<string> LogMessage { get; set; }

        public LogErrorHandler<Exception> LogError { get; set; }

        public LogExceptionHandler<MethodBase, Exception, object[]> LogException { get; set; }
    }
}

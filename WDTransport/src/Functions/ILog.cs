/*
 * Declares a logger as three settable delegate slots: one for messages, one for errors, and one
 * for exceptions.
 */
using System;
using System.Reflection;

namespace WDTransport.Functions
{
    public delegate void LogErrorHandler<T1>(string message);

    /// <summary>
    /// The params array lets callers pass any number of extra values after the method and the
    /// exception.
    /// </summary>
    public delegate void LogExceptionHandler<T1, T2, T3>(MethodBase method, Exception ex, params object[] values);

    public delegate void LogMessageHandler<T1>(string message);

    public interface ILog
    {
        LogMessageHandler<string> LogMessage { get; set; }

        LogErrorHandler<Exception> LogError { get; set; }

        LogExceptionHandler<MethodBase, Exception, object[]> LogException { get; set; }
    }
}

using System;

namespace WDAppPlugin
{
	/// <summary>
	/// 
	/// Initialization of log factory:
    /// LogFactory.CreateLoggerFunc = (settings) =>
    /// {
    ///     return new Log4NetLogger(settings);
    /// };
    /// 
    ///ILog log = LogFactory.CreateLogger(_appPlugins.AppPluginLogSettings(settingsFile));
	/// </summary>
	public interface ILog : IPropertyBag
    {
        /// <summary>
        /// stackFrameLevel picks which caller frame is logged, so wrappers can skip their own
        /// frame.
        /// </summary>
        void Log(string message, string location = "", Exception exception = null, int stackFrameLevel = 0);
        void LogWarning(string message, string location = "", Exception exception = null, int stackFrameLevel = 0);
        void LogError(string message, string location = "", Exception exception = null, int stackFrameLevel = 0);
    }
}

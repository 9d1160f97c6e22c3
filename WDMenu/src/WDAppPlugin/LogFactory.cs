/*
 * Static hook through which the host supplies how an ILog is built from name/value settings; each
 * CreateLogger call runs the assigned builder, so that builder must be set first.
 */
using System;
using System.Collections.Specialized;

namespace WDAppPlugin
{
    public static class LogFactory
    {
        public static Func<NameValueCollection, ILog> CreateLoggerFunc { private get; set; }

        public static ILog CreateLogger(NameValueCollection settings)
        {
            if(CreateLoggerFunc == null)
            {
                throw new NullReferenceException("CreateLogger delegate has not been set.");
            }

            return CreateLoggerFunc(settings);
        }
    }
}

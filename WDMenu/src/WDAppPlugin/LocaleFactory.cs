/*
 * Static hook through which the host supplies how an ILocale is built from name/value settings, so
 * CreateLocaleFunc must be assigned before CreateLocale is called.
 */
using System;
using System.Collections.Specialized;

namespace WDAppPlugin
{
    public static class LocaleFactory
    {
        public static Func<NameValueCollection, ILocale> CreateLocaleFunc { private get; set; }

        public static ILocale CreateLocale(NameValueCollection settings)
        {
            // Fails with NullReferenceException rather than invoking an unassigned delegate.
            if (CreateLocaleFunc == null)
            {
                throw new NullReferenceException("CreateLocale delegate has not been set.");
            }

            return CreateLocaleFunc(settings);
        }
    }
}

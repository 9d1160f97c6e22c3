/*
 * Static hook for creating an IUpdate: the host assigns CreateUpdateFunc, and every CreateUpdate
 * call invokes it, throwing NullReferenceException if it is unassigned.
 */
using System;

namespace WDAppPlugin
{
    public static class UpdateFactory
    {
        public static Func<IUpdate> CreateUpdateFunc { private get; set; }

        public static IUpdate CreateUpdate()
        {
            if (CreateUpdateFunc == null)
            {
                throw new NullReferenceException("CreateUpdate delegate has not been set.");
            }

            return CreateUpdateFunc();
        }
    }
}

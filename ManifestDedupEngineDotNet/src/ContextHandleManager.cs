/*
 * Maps integer handles to context objects through one shared instance that is created on first
 * access. Handles come from a counter that is never reused. The constructor takes handle 0 for
 * null, so callers get 1, 2, 3 and so on. Engine.Cleanup disposes every IDisposable context in the
 * map.
 */
namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System.Collections.Generic;

    #endregion

    public class ContextHandleManager
    {
        #region Singleton

        private static ContextHandleManager instance;

        public static ContextHandleManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ContextHandleManager();
                }

                return instance;
            }
        }

        private ContextHandleManager()
        {
            HandleMap = new Dictionary<int, object>();

            // index zero is not used
            MakeHandle(null);
        }

        #endregion

        #region Properties

        public Dictionary<int,object> HandleMap { get; set; }

        #endregion

        #region Public Methods

        public int MakeHandle(object context)
        {
            int handle = NextHandle++;
            HandleMap[handle] = context;

            return handle;
        }

        public object GetContext(int handle)
        {
            // The dictionary indexer throws KeyNotFoundException for a handle that was freed or
            // never issued.
            return HandleMap[handle];
        }

        public void Free(int handle)
        {
            HandleMap.Remove(handle);
        }

        #endregion

        #region Protected Properties

        protected int NextHandle { get; set; }

        #endregion
    }
}

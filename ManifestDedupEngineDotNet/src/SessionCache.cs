namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using ObsaVio.Backup;
    using WDTransport.Factories;

    #endregion

    /// <summary>
    /// One transport session per transport root, made through SessionFactory for the first path
    /// asked for under that root and handed out again until Cleanup, so what is set on a session
    /// (a login, UseSnapshot) holds for the whole job.
    /// </summary>
    public class SessionCache
    {
        #region Singleton

        private static SessionCache instance;

        public static SessionCache Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SessionCache();
                }

                return instance;
            }
        }

        private SessionCache()
        {
            Sessions = new List<KeyValuePair<string, ISession>>();
        }

        #endregion

        /// <summary>
        /// Each session with the root (as its own path helper gives it) it stands for.
        /// </summary>
        protected List<KeyValuePair<string, ISession>> Sessions { get; private set; }

        /// <summary>
        /// The cached session for the path's root, or a new one. A session is given the config
        /// file of the plan target the path lies in, "&lt;target id&gt;.config" in the plan
        /// folder (where it keeps settings such as credentials).
        /// </summary>
        public ISession CreateSession(string path)
        {
            lock (Sessions)
            {
                foreach (var cached in Sessions)
                {
                    if (cached.Key == cached.Value.PathHelper.GetPathRoot(path))
                    {
                        return cached.Value;
                    }
                }

                ISession session = SessionFactory.GetSession(path, GetConfigPath(path));
                Sessions.Add(new KeyValuePair<string, ISession>(session.PathHelper.GetPathRoot(path), session));

                return session;
            }
        }

        public ISession GetSession(string path)
        {
            return CreateSession(path);
        }

        /// <summary>
        /// Disposes the sessions and empties the cache.
        /// </summary>
        public static void Cleanup()
        {
            lock (Instance.Sessions)
            {
                foreach (var cached in Instance.Sessions)
                {
                    cached.Value.Dispose();
                }

                Instance.Sessions.Clear();
            }
        }

        /// <summary>
        /// Null when no plan's target holds the path.
        /// </summary>
        protected static string GetConfigPath(string path)
        {
            IBackupPlan plan = ObsaVio.Backup.BackupServices.BackupPlanService.GetBackupPlans()
                .FirstOrDefault(p => !string.IsNullOrEmpty(p.Target.Path)
                    && path.StartsWith(p.Target.Path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));

            return plan == null ? null : Path.Combine(ObsaVio.Backup.BackupServices.BackupPlanService.PlanPath, plan.Target.ID + ".config");
        }
    }
}

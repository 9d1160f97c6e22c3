/*
 * Tallies, by code, the errors that reach BackupRestoreStatus.ErrorEvent between construction and
 * Dispose. Dispose unsubscribes first, then sends one summary through BackupRestoreStatus.Message
 * with code 1 if any error was counted.
 */
namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    /// <summary>
    /// Counts the errors of a job by code while it lives; Dispose reports the counts as a
    /// message.
    /// </summary>
    public class FileErrorAnalytics : IDisposable
    {
        private readonly Dictionary<BackupRestoreStatus.ErrorCode, int> counts = new Dictionary<BackupRestoreStatus.ErrorCode, int>();

        public FileErrorAnalytics()
        {
            BackupRestoreStatus.ErrorEvent += OnError;
        }

        public void Dispose()
        {
            BackupRestoreStatus.ErrorEvent -= OnError;

            if (counts.Count > 0)
            {
                BackupRestoreStatus.Message(1, "Errors: " + string.Join(", ", counts.Select(c => c.Key + " " + c.Value)));
            }
        }

        private int OnError(BackupRestoreStatus.ErrorCode code, string message)
        {
            int count;
            // TryGetValue leaves count at 0 for a code not seen yet, so the first error with a
            // code stores 1 and later ones add to it.
            counts.TryGetValue(code, out count);
            counts[code] = count + 1;
            return 0;
        }
    }
}

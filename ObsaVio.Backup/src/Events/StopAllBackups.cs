using System.Threading;

namespace ObsaVio.Backup.Events
{
    /// <summary>
    /// The named event that stops every running backup: each run waits on it, and setting it ends them all.
    /// </summary>
    public class StopAllBackups : EventWaitHandle
    {
        public StopAllBackups()
            : base(false, EventResetMode.ManualReset, "ZaldeLix-stop-all-backups")
        {
        }
    }
}

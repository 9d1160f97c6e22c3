using System;
using System.Threading;

namespace ObsaVio.Backup
{
    /// <summary>
    /// The tray menu waits on this per-user named event and rebuilds itself when it is set.
    /// </summary>
    public static class UpdateMenu
    {
        static readonly EventWaitHandle UpdateMenuEvent =
            new EventWaitHandle(false, EventResetMode.AutoReset, String.Format("ZaldeLix-update-menu-{0}", WindowsIdentity.GetCurrent().User.ToString()));

        public static void SetUpdateMenuEvent()
        {
            UpdateMenuEvent.Set();
        }
    }
}

// Stand-in for System.Security.Principal.WindowsIdentity, whose User throws NotImplementedException under Mono.
// Compiled into ObsaVio.Backup.dll only when not building on Windows: inside namespace ObsaVio.Backup the code's
// simple name WindowsIdentity resolves to this class before its "using System.Security.Principal".
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ObsaVio.Backup
{
    public class WindowsIdentity
    {
        [DllImport("libc")]
        static extern uint getuid();

        /// <summary>
        /// The user's SID in its Unix form, S-1-22-1-&lt;uid&gt;.
        /// </summary>
        public SecurityIdentifier User { get; private set; }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + getuid()) };
        }
    }
}

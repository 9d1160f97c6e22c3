// Stand-in for WDAppManager.exe, the app manager that hosts the plug-ins and that AppManagerLauncher
// starts. It is another program, not rebuilt here: this one records that it was started (the time
// and its arguments, appended to WDAppManager.started.log beside it) and exits.
using System;
using System.IO;
using System.Reflection;

namespace WDAppManager
{
    class Program
    {
        static void Main(string[] args)
        {
            string record = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "WDAppManager.started.log");
            File.AppendAllText(record, DateTime.Now.ToString("o") + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}

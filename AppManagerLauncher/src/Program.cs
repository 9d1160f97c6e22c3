/*
 * Finds and starts the app manager executable, logging each step as a line in a text file in the
 * temp folder. Main pauses one second, then asks FindAppManagerExecutable for a path, which tries
 * up to three folders in turn and returns an empty string if none holds the file. A found
 * executable is started hidden, and the launcher exits without waiting for it. LogInfo and
 * LogError both go through WriteEventLog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;


namespace AppManagerLauncher
{
    class Program
    {
        private static int MILLISECOND = 1;
        /// <summary>
        /// Evaluates to 1000, the millisecond count that Thread.Sleep expects for one second.
        /// </summary>
        private static int ONE_SECOND = (1000*MILLISECOND);

        private static string AppManagerFileName = "WDAppManager.exe";

        private static string CompanyName = "Northwind Storage";

        private static string AppManagerFolderName = "DALMEVIA App Manager";

        private static string EventLogSource { get; set; }

        private static string EventLogName { get; set; }

        private static string AppManagerExecutable { get; set; }


        static void Main(string[] args)
        {
            EventLogSource = "DALMEVIA App Manager Launcher";
            EventLogName = "Application";
            AppManagerExecutable = string.Empty;

            try
            {
                //  Start the App Manager if installed
                System.Threading.Thread.Sleep(ONE_SECOND);
                AppManagerExecutable = FindAppManagerExecutable(args);
                // The search signals "not found" only by returning string.Empty, never null, so
                // this comparison is the sole check.
                if (AppManagerExecutable == string.Empty)
                {
                    LogError("Test.FindAppManagerExecutable", "Couldn't find the app manager.");
                }
                else
                {
                    System.Diagnostics.Process myProcess = new System.Diagnostics.Process();
                    // The launcher does not wait for or track the started process; Main returns
                    // right after Start.
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.FileName = AppManagerExecutable;
                    LogInfo("Test.Main", "Launching " + AppManagerExecutable);
                    myProcess.Start();
                }
            }
            catch (Exception ex)
            {
                // If the exception came from the search itself, AppManagerExecutable is still
                // empty, so the message ends without a path.
                LogError("Test.Main", "Threw an exception trying to find or launch the DALMEVIA App Manager " + AppManagerExecutable, ex);
            }
        }


        /// <summary>
        /// The first existing candidate wins: the argument's folder, then the launcher's own
        /// folder, then the install folder under Program Files (x86). Each candidate is logged
        /// before it is checked.
        /// </summary>
        private static string FindAppManagerExecutable(string[] args)
        {
            //  If an argument is passed in, it is the directory holding the app manager.
            string appManagerExe = String.Empty;
            if (args.Length > 0)
            {
                // Only args[0] is used, so later arguments are ignored; for example "C:\Apps"
                // gives "C:\Apps\WDAppManager.exe".
                appManagerExe = Path.Combine(args[0], AppManagerFileName);
                LogInfo("Test.FindAppManagerExecutable", "Looking for " + appManagerExe);
                if (File.Exists(appManagerExe))
                {
                    return appManagerExe;
                }
            }

            //  The app manager should be in the same directory as this one.
            appManagerExe = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), AppManagerFileName);
            LogInfo("Test.FindAppManagerExecutable", "Looking for " + appManagerExe);
            if (File.Exists(appManagerExe))
            {
                return appManagerExe;
            }

            //  Look in the default installation folder under Program Files (x86)
            appManagerExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), CompanyName, AppManagerFolderName, AppManagerFileName);
            LogInfo("Test.FindAppManagerExecutable", "Looking for " + appManagerExe);
            if (File.Exists(appManagerExe))
            {
                return appManagerExe;
            }

            return string.Empty;
        }

        private static void LogInfo(string location, string message)
        {
            WriteEventLog(location, message, EventLogEntryType.Information);
        }

        private static void LogError(string location, string message, Exception ex = null)
        {
            WriteEventLog(location, message, EventLogEntryType.Error, ex);
        }

        private static void WriteEventLog(string location, string message, EventLogEntryType type, Exception ex = null)
        {
            // Entries take the form "location, message" and end with ", " plus the full exception
            // text when one is given.
            string logMessage = location + ", " + message;
            if (ex != null)
            {
                logMessage += ", " + ex.ToString();
            }

            string logFile = Path.Combine(
                Path.GetTempPath(),
                "AppManagerLauncher.log");

            // Passing true appends, creating the file if it does not exist. The using block closes
            // the file after every line, so each call opens it anew.
            using (StreamWriter sw = new StreamWriter(logFile, true))
            {
                sw.WriteLine(logMessage);
            }
        }
    }
}

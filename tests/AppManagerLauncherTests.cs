/*
 * Runs AppManagerLauncher.exe under Mono with TMPDIR pointed at a fresh folder and reads its
 * AppManagerLauncher.log there. Given a folder holding a WDAppManager build, the launcher logs
 * "Launching" and that program runs. Given an empty folder, it logs that none was found.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class AppManagerLauncherTests
    {
        static readonly string Launcher = Path.Combine(Run.Out, "AppManagerLauncher.exe");

        [Fact]
        public void StartsTheAppManagerFoundInTheGivenFolder()
        {
            string tmp = Run.TempFolder(), appFolder = Run.TempFolder();
            foreach (string f in Directory.GetFiles(Path.Combine(Run.RepoRoot, "stubs", "WDAppManager", "bin")))
                File.Copy(f, Path.Combine(appFolder, Path.GetFileName(f)));
            string exe = Path.Combine(appFolder, "WDAppManager.exe"), record = Path.Combine(appFolder, "WDAppManager.started.log");

            Run.Mono(Launcher, "\"" + appFolder + "\"", out _, tmp, 60000, "TMPDIR", tmp);

            // The app manager is its own process and may write its record after the launcher
            // returns, so this polls up to 100 × 100 ms, about 10 s.
            for (int i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(100);
            Assert.True(File.Exists(record));
            Assert.Contains("Launching " + exe, File.ReadAllText(Path.Combine(tmp, "AppManagerLauncher.log")));
        }

        [Fact]
        public void LogsThatNoAppManagerWasFound()
        {
            string tmp = Run.TempFolder(), empty = Run.TempFolder();

            Run.Mono(Launcher, "\"" + empty + "\"", out _, tmp, 60000, "TMPDIR", tmp);

            string log = File.ReadAllText(Path.Combine(tmp, "AppManagerLauncher.log"));
            Assert.Contains("Couldn't find the app manager.", log);
            Assert.DoesNotContain("Launching", log);
        }
    }
}

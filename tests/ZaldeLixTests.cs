/*
 * These facts run ZaldeLix.exe under mono against plan files written into a temporary config home,
 * then check the results in the test process through BackupPlanService and the version Engine. The
 * constructor builds two source folders holding three files and points XDG_CONFIG_HOME at the temp
 * config. Dispose restores the variable and deletes the folder. BackUp writes the plan for a
 * target and starts the program with "plan1 unscheduled". Facts then compare exit codes, the
 * schedule's error code, the error list, the log and restored files, using local, dropbox, tmpfs
 * and history-folder targets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ManifestDedupEngineDotNet;
using ObsaVio.Backup;
using Xunit;

namespace Tests
{
    // ZaldeLix.exe started with mono as a process, its plan written as the README shows, in a temporary XDG_CONFIG_HOME.
    public class ZaldeLixTests : IDisposable
    {
        static readonly ObsaVio.Backup.BackupPlanService BackupPlanService = ObsaVio.Backup.BackupPlanService.Instance;
        static readonly string Exe = Path.Combine(Run.Out, "ZaldeLix.exe");
        /// <summary>
        /// The variable is saved before the constructor changes it, so Dispose can put back the
        /// caller's value.
        /// </summary>
        readonly string savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// xUnit creates a new instance for each fact, so each fact gets its own temp folder.
        /// </summary>
        readonly string dir = Run.TempFolder();
        string Config { get { return Path.Combine(dir, "config"); } }
        /// <summary>
        /// WritePlan puts plan1.backup_plan in this folder.
        /// </summary>
        string PlanFolder { get { return Path.Combine(Config, "ObsaVio", "WD Backup"); } }

        public ZaldeLixTests()
        {
            Directory.CreateDirectory(PlanFolder);
            Directory.CreateDirectory(dir + "/src1/sub");
            Directory.CreateDirectory(dir + "/src2");
            File.WriteAllText(dir + "/src1/a.txt", "first");
            File.WriteAllText(dir + "/src1/sub/b.txt", "second");
            File.WriteAllText(dir + "/src2/c.txt", "third");
            // The test process reads what the program wrote through the same service.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfigHome);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// symlink returns 0 on success; it is used to make a link whose target does not exist.
        /// </summary>
        [DllImport("libc")]
        static extern int symlink(string target, string link);

        int BackUp(string target, out string output)
        {
            WritePlan(target);
            // The child process also receives XDG_CONFIG_HOME, so it reads the plan that was just
            // written into the temp config.
            return Run.Mono(Exe, "plan1 unscheduled", out output, dir, 120000, "XDG_CONFIG_HOME", Config);
        }

        void WritePlan(string target)
        {
            // The target is spliced into the JSON without escaping, so callers write dropbox paths
            // with doubled backslashes, which decode to single ones. Each source path ends with
            // '/'.
            File.WriteAllText(Path.Combine(PlanFolder, "plan1.backup_plan"), @"{
  ""planID"": ""plan1"",
  ""target"": {
    ""targetID"": ""target1"",
    ""path"": """ + target + @""",
    ""deviceInfo"": { ""__type"": ""DeviceInfo:#ObsaVio.Backup"", ""name"": ""Local disk"", ""deviceUniqueID"": ""disk1"" }
  },
  ""source"": {
    ""sources"": [
      { ""__type"": ""BackupFolder:#ObsaVio.Backup"", ""included"": true, ""path"": """ + dir + @"/src1/"" },
      { ""__type"": ""BackupFolder:#ObsaVio.Backup"", ""included"": true, ""path"": """ + dir + @"/src2/"" }
    ]
  }
}");
        }

        [Fact]
        public void BacksUpTwoFoldersToALocalTargetWhoseVersionEngineRestores()
        {
            Assert.Equal(0, BackUp(dir + "/target/", out _));

            IBackupSchedule schedule = BackupPlanService.LoadSchedule("plan1");
            Assert.Equal("plan1", schedule.ID);
            Assert.Equal(0, schedule.ErrorCode);
            // After a run that completed, no missed backup is recorded.
            Assert.Null(schedule.MissedBackup);
            // The log lives under Config/WD Backup/<user name>/plan1.log.
            Assert.Contains("Finished backup plan plan1.", File.ReadAllText(Path.Combine(Config, "WD Backup", Environment.UserName, "plan1.log")));

            IBackupPlan plan = BackupPlanService.Load("plan1");
            using (var engine = new Engine())
                engine.PerformRestore(plan, 0, dir + "/restored");
            Assert.Equal("second", File.ReadAllText(dir + "/restored/src1/sub/b.txt"));
            Assert.Equal("third", File.ReadAllText(dir + "/restored/src2/c.txt"));
        }

        [Fact]
        public void BacksUpToADropboxTargetOnceSignedInAndTheEngineRestoresIt()
        {
            using (var dropbox = new DropboxServer())
            {
                // With no token stored for the target, the check before the backup stops the run (the Dropbox part names it Dropbox:).
                Assert.Equal(2, BackUp(@"Dropbox:u1\\store\\", out _));
                Assert.Equal((int)BackupRestoreStatus.ErrorCode.CredTargetDataIncomplete, BackupPlanService.LoadSchedule("plan1").ErrorCode);

                // Sign-in stores the token in target1.config beside the plan, named after the
                // plan's targetID.
                DropboxServer.SignIn(@"dropbox:u1\", Path.Combine(PlanFolder, "target1.config"));
                Assert.Equal(0, BackUp(@"dropbox:u1\\store\\", out _));
                Assert.Equal(0, BackupPlanService.LoadSchedule("plan1").ErrorCode);
                // Checks the stored layout: under the first folder in store, version 0 holds b.txt
                // as a ".b.txt" folder containing metadata.json.
                Assert.True(File.Exists(Directory.GetDirectories(dropbox.Folder + "/store")[0] + "/0/sub/.b.txt/metadata.json"));

                using (var engine = new Engine())
                    engine.PerformRestore(BackupPlanService.Load("plan1"), 0, dir + "/restored");
                Assert.Equal("second", File.ReadAllText(dir + "/restored/src1/sub/b.txt"));
                Assert.Equal("third", File.ReadAllText(dir + "/restored/src2/c.txt"));
            }
        }

        [Fact]
        public void AnUnreadableSourceFileEndsInTheErrorsAndTheSchedule()
        {
            // A link to nothing is listed as a file that cannot be opened, even by root.
            Assert.Equal(0, symlink("/nonexistent", dir + "/src2/broken.txt"));

            Assert.Equal(0, BackUp(dir + "/target/", out _));

            using (IBackupErrors errors = BackupPlanService.OpenErrorsRead("plan1"))
                Assert.Equal(dir + "/src2/broken.txt", errors.Errors.Single().Name.Replace('\\', '/'));
            // The run still exits 0, but the schedule records a non-zero error code.
            Assert.NotEqual(0, BackupPlanService.LoadSchedule("plan1").ErrorCode);
        }

        [Fact]
        public void ABackupThatDoesNotFitAsksForACleanupOfTheOldestBackupThatMakesRoom()
        {
            string target = Directory.CreateDirectory(dir + "/full").FullName + "/";
            // A 200000-byte file plus two in-process backups fill the 600k tmpfs far enough that
            // the program's own run reports ErrorTargetFullPrune.
            File.WriteAllBytes(dir + "/src1/big", new byte[200000]);
            Process.Start("mount", "-t tmpfs -o size=600k tmpfs " + target).WaitForExit();
            try
            {
                WritePlan(target);
                IBackupPlan plan = BackupPlanService.Load("plan1");
                using (var engine = new Engine())
                {
                    engine.PerformBackup(plan.ID);
                    engine.PerformBackup(plan.ID);
                }

                Assert.Equal(0, Run.Mono(Exe, "plan1 unscheduled", out _, dir, 120000, "XDG_CONFIG_HOME", Config));

                IBackupSchedule schedule = BackupPlanService.LoadSchedule("plan1");
                using (var engine = new Engine())
                {
                    List<DateTime> dates = engine.ListDates(plan);
                    Assert.Equal(2, dates.Count);
                    Assert.Equal((int)BackupRestoreStatus.ErrorCode.ErrorTargetFullPrune, schedule.ErrorCode);
                    // Both pruning dates equal the oldest date, so only the oldest backup is
                    // proposed for cleanup.
                    Assert.Equal(new[] { dates[0], dates[0] }, new[] { schedule.PruningBeginDate, schedule.PruningEndDate });

                    // After cleanup with the schedule's dates and size, a new backup fits; the
                    // oldest date becomes dates[1] and the count stays at 2.
                    engine.StartDiskCleanup(plan, new PruningData { BeginDate = schedule.PruningBeginDate, EndDate = schedule.PruningEndDate, NextBkpSize = schedule.NextBkpSize });
                    engine.PerformBackup(plan.ID);
                    Assert.Equal(dates[1], engine.ListDates(plan)[0]);
                    Assert.Equal(2, engine.ListDates(plan).Count);
                }
            }
            finally
            {
                // Unmounting in finally keeps the tmpfs from staying mounted when an assertion
                // fails, so Dispose can delete the folder.
                Process.Start("umount", target).WaitForExit();
            }
        }

        [Fact]
        public void FewerThanTwoArgumentsPrintTheUsage()
        {
            string output;
            // A single argument makes the program exit with 1 and print its usage text.
            Assert.Equal(1, Run.Mono(Exe, "plan1", out output, dir, 60000, "XDG_CONFIG_HOME", Config));
            Assert.Contains("usage: ZaldeLix", output);
        }

        [Fact]
        public void AfterABackupToAVolumePathTheHistoryKeepsTheSevenNewestOfEachLastSet()
        {
            string history = Directory.CreateDirectory(dir + "/vol{1}/history").FullName;
            var names = Enumerable.Range(1, 9).Select(i => "a.bak" + i).Concat(new[] { "a.bak_LAST", "other.txt" }).ToArray();
            for (int i = 0; i < names.Length; i++)
            {
                File.WriteAllText(Path.Combine(history, names[i]), "");
                // Write times fall i − 11 hours before now, so a.bak1 is the oldest and other.txt
                // the newest.
                File.SetLastWriteTime(Path.Combine(history, names[i]), DateTime.Now.AddHours(i - names.Length));
            }

            Assert.Equal(0, BackUp(dir + "/vol{1}/", out _));

            // The a.bak set has ten files (a.bak1 to a.bak9 plus a.bak_LAST); the seven newest are
            // kept and a.bak1 to a.bak3 are removed, while other.txt is untouched.
            Assert.Equal(new[] { "a.bak4", "a.bak5", "a.bak6", "a.bak7", "a.bak8", "a.bak9", "a.bak_LAST", "other.txt" },
                Directory.GetFiles(history).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }
    }
}

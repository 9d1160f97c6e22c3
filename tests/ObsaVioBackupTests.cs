using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObsaVio.Backup;
using Xunit;

namespace Tests
{
    // The plan service's one instance, with its plan folder under a temporary XDG_CONFIG_HOME.
    public class ObsaVioBackupTests : IDisposable
    {
        /// <summary>
        /// The service is one shared instance, so anything it keeps between calls carries over from
        /// test to test.
        /// </summary>
        static readonly ObsaVio.Backup.BackupPlanService BackupPlanService = ObsaVio.Backup.BackupPlanService.Instance;
        /// <summary>
        /// Read once per test instance and put back in Dispose, so the temporary folder does not
        /// outlive the test.
        /// </summary>
        readonly string savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public ObsaVioBackupTests()
        {
            // Each test gets a fresh folder, so counts such as the single listed plan see no files
            // from other tests.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Run.TempFolder());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfigHome);
        }

        /// <summary>
        /// One included folder and a named target device, which the load, clone and remove checks
        /// look for.
        /// </summary>
        static BackupPlan NewPlan(bool guestRestore = false)
        {
            var plan = new BackupPlan { IsGuestRestorePlan = guestRestore };
            plan.Target.Path = "/media/disk";
            plan.Target.DeviceInfo = new DeviceInfo { Name = "Disk" };
            plan.Source.Set(new BackupFolder { Path = "/home/u/", Included = true });
            return plan;
        }

        [Fact]
        public void SavedPlanLoadsClonesIsListedAndIsRemovedWithItsFiles()
        {
            BackupPlan plan = NewPlan(), guest = NewPlan(true);
            BackupPlanService.Save(plan);
            BackupPlanService.Save(guest);

            IBackupPlan loaded = BackupPlanService.Load(plan.ID);
            Assert.Equal("Disk", loaded.Target.DeviceInfo.Name);
            Assert.Equal(new[] { "/home/u/" }, BackupPlanService.Clone(loaded).IncludedPaths);
            // Two plans were saved but only one is listed: the guest-restore plan is left out of
            // the list.
            Assert.Equal(plan.ID, Assert.Single(BackupPlanService.GetBackupPlans()).ID);

            IBackupSchedule schedule = BackupPlanService.LoadSchedule(plan.ID);
            // The ID is set before saving here, as in the schedule test.
            schedule.ID = plan.ID;
            BackupPlanService.SaveSchedule(schedule);
            using (IBackupErrors errors = BackupPlanService.OpenErrorsWrite(plan.ID))
                errors.Write(new BackupError { Name = "/home/u/a" });
            // An empty file named after the target's ID, so Remove has one more kind of plan file
            // to delete.
            File.WriteAllText(Path.Combine(BackupPlanService.PlanPath, loaded.Target.ID + ".config"), "");

            BackupPlanService.Remove(loaded);
            // After Remove only the guest plan's file is left: the schedule, the errors and the
            // .config all went with the plan.
            Assert.Equal(new[] { guest.ID + ".backup_plan" }, Directory.GetFiles(BackupPlanService.PlanPath).Select(Path.GetFileName));
        }

        [Fact]
        public void SavedScheduleLoadsAgainAndACorruptOneComesBackFromItsBak()
        {
            IBackupSchedule schedule = BackupPlanService.LoadSchedule("p1");
            schedule.ID = "p1";
            schedule.ErrorCode = 7;
            schedule.Schedule = new Schedule();
            BackupPlanService.SaveSchedule(schedule);
            schedule.ErrorCode = 8;
            // The second save leaves the first contents (ErrorCode 7) in the .bak.
            BackupPlanService.SaveSchedule(schedule);
            Assert.Equal(8, BackupPlanService.LoadSchedule("p1").ErrorCode);

            // Truncated JSON cannot be read, so loading falls back to the .bak and returns 7, not
            // 8.
            File.WriteAllText(Path.Combine(BackupPlanService.PlanPath, "p1.schedule"), "{\"ErrorCode\":");
            Assert.Equal(7, BackupPlanService.LoadSchedule("p1").ErrorCode);
        }

        [Fact]
        public void PauseAndResumeChangeIsJobSchedulePaused()
        {
            // The test starts unpaused and ends resumed, so the shared instance is unpaused for
            // whatever runs next.
            Assert.False(BackupPlanService.IsJobSchedulePaused());
            BackupPlanService.PauseJobSchedule();
            Assert.True(BackupPlanService.IsJobSchedulePaused());
            BackupPlanService.ResumeJobSchedule();
            Assert.False(BackupPlanService.IsJobSchedulePaused());
        }

        [Fact]
        public void EachRunsErrorsStartAnewAndReadBackWhileItRuns()
        {
            Assert.Empty(BackupPlanService.OpenErrorsRead("p1").Errors);
            using (IBackupErrors errors = BackupPlanService.OpenErrorsWrite("p1"))
                errors.Write(new BackupError { Name = "/home/u/a", Code = 5, Size = 3 });
            // Opening for writing again starts the run's list anew: "/home/u/a" is gone, and the
            // list reads back while the writer is still open.
            using (IBackupErrors errors = BackupPlanService.OpenErrorsWrite("p1"))
            {
                errors.Write(new BackupError { Name = "/home/u/b", Code = 6, Size = 4 });
                Assert.Equal(new[] { "/home/u/b 6 4" },
                    BackupPlanService.OpenErrorsRead("p1").Errors.Select(e => e.Name + " " + e.Code + " " + e.Size));
            }
        }

        [Fact]
        public void ABackupLeftInProgressIsFoundOnceThenFinished()
        {
            BackupPlan plan = NewPlan();
            // A job that is started and never finished is what counts as interrupted.
            FileBasedJobStatus.CreateBackupJob(plan).Start();

            // The first check reports it and records a missed backup in the schedule; the second
            // finds nothing more.
            Assert.True(BackupPlanService.CheckForInterruptedBackup(plan));
            Assert.NotNull(BackupPlanService.LoadSchedule(plan.ID).MissedBackup);
            Assert.False(BackupPlanService.CheckForInterruptedBackup(plan));
        }

        [Fact]
        public void TheSourceDecidesWhichFoldersAndFilesAreIncluded()
        {
            BackupSource source = NewPlan().Source;
            source.Set(new BackupFolder { Path = "/home/u/tmp/", Included = false });
            source.Set(new BackupFile { Path = "/home/u/tmp/", Name = "keep.txt", Included = true });
            source.Set(new BackupFile { Path = "/home/u/", Name = "a.txt", Included = true });
            source.Set(new BackupLibrary { Name = "Music", Paths = new List<string> { "/srv/music/" }, Included = true });

            Assert.True(source.IsIncluded("/home/u/docs/"));
            Assert.False(source.IsIncluded("/home/u/tmp/cache/"));
            // A file set as included inside an excluded folder is kept, while other files there
            // are not.
            Assert.True(source.IsIncluded("/home/u/tmp/", "keep.txt"));
            Assert.False(source.IsIncluded("/home/u/tmp/", "other.txt"));
            Assert.True(source.IsIncluded("/srv/music/a/"));
            // A folder set to its parent's state takes that state whole: what was set below it goes.
            source.Set(new BackupFolder { Path = "/home/u/docs/old/", Included = false });
            source.Set(new BackupFolder { Path = "/home/u/docs/", Included = true });
            Assert.True(source.IsIncluded("/home/u/docs/old/"));
            // Four items: no item was stored for docs, and docs/old was dropped.
            Assert.Equal(4, source.BackupItems.Count());

            // A folder set again governs everything under it.
            source.Set(new BackupFolder { Path = "/home/u/", Included = false });
            Assert.False(source.IsIncluded("/home/u/tmp/", "keep.txt"));
            // Two items left: everything set under /home/u/ was dropped, leaving that folder and
            // the library.
            Assert.Equal(2, source.BackupItems.Count());
        }

        [Fact]
        public void IsInProgressSeesARunningBackupsEvent()
        {
            Assert.False(BackupPlanService.IsInProgress("p-7"));
            // IsInProgress looks for a named event built from the plan ID; for "p-7" the name is
            // this one, with the hyphen left out.
            using (var running = new EventWaitHandle(false, EventResetMode.ManualReset, "ZaldeLixplanp7"))
            {
                running.Set();
                Assert.True(BackupPlanService.IsInProgress("p-7"));
            }
        }

        [Fact]
        public void AServiceCallWithNoServiceReturnsItsDefault()
        {
            // With no backup service to answer, the call gives back 0.
            Assert.Equal(0, BackupPlanService.GetProgress("p1"));
        }
    }
}

/*
 * Runs backup, restore, cleanup and block-file jobs through Engine and checks the results on disk
 * and through the engine's status events. The constructor points XDG_CONFIG_HOME into a temporary
 * folder, writes source files of 10, 20 and 100000 bytes and subscribes to the static status
 * events. Dispose unsubscribes them again and restores the variable. Each test saves a plan, runs
 * it through BackedUp, then checks what the handlers appended to Log, the progress value or
 * restored copies compared byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ManifestDedupEngineDotNet;
using ObsaVio.Backup;
using Xunit;
using Status = ManifestDedupEngineDotNet.BackupRestoreStatus;

namespace Tests
{
    // The engine with its native stand-in, over the local transport and the Dropbox transport (on its stand-in),
    // with plans kept by ObsaVio.Backup under a temporary XDG_CONFIG_HOME. The status events go to Log.
    public class ManifestDedupEngineTests : IDisposable
    {
        static readonly ObsaVio.Backup.BackupPlanService BackupPlanService = ObsaVio.Backup.BackupPlanService.Instance;
        /// <summary>
        /// Kept so Dispose can restore the process's value; setting it back to null removes the
        /// variable.
        /// </summary>
        readonly string savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string dir = Run.TempFolder();
        readonly List<string> Log = new List<string>();
        long progress;
        /// <summary>
        /// A per-test hook called on every FileStarted event; a test replaces it to act on a file
        /// just as the engine starts it.
        /// </summary>
        Action<string> fileStarted = name => { };
        /// <summary>
        /// Held in a field because removing a handler needs the same delegate instance that was
        /// added; a new lambda in Dispose would remove nothing.
        /// </summary>
        Status.FileStartedDelegate onFileStarted;
        DropboxServer dropbox;

        public ManifestDedupEngineTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
            Write("src1/a.txt", 10);
            Write("src1/sub/b.txt", 20);
            Write("src2/c.bin", 100000);
            // Entries carry the name with the temporary folder cut off and backslashes turned into
            // slashes, e.g. "file /src1/a.txt".
            onFileStarted = (name, size) => { Log.Add("file " + name.Replace('\\', '/').Substring(dir.Length)); fileStarted(name); };
            // These events are static and shared by every test instance; without the removal in
            // Dispose, handlers of finished tests would keep firing on later jobs.
            Status.BackupStartedEvent += OnStarted;
            Status.FileStartedEvent += onFileStarted;
            Status.FileEndedEvent += OnFileEnded;
            Status.ProgressEvent += OnProgress;
            Status.ErrorEvent += OnError;
        }

        public void Dispose()
        {
            Status.BackupStartedEvent -= OnStarted;
            Status.FileStartedEvent -= onFileStarted;
            Status.FileEndedEvent -= OnFileEnded;
            Status.ProgressEvent -= OnProgress;
            Status.ErrorEvent -= OnError;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfigHome);
            if (dropbox != null)
            {
                // Sessions that a BreakupFile made stay in the cache; the next test's stand-in issues other tokens.
                SessionCache.Cleanup();
                dropbox.Dispose();
            }
            Directory.Delete(dir, true);
        }

        void OnStarted(long size) { Log.Add("started " + size); }
        void OnFileEnded() { Log.Add("ended"); }
        void OnProgress(long job, long file) { progress = job; }
        int OnError(Status.ErrorCode code, string message) { Log.Add("error " + code); return 0; }

        void Write(string name, int size)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Byte i is i*7 + name length, wrapping at 256, so same-sized files differ by name:
            // src1/a.txt, 10 characters long, starts 10, 17, 24.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + name.Length)).ToArray());
        }

        void AssertSame(string name, string copy)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, name)), File.ReadAllBytes(copy));
        }

        BackupPlan SavedPlan(string target, params IBackupItem[] items)
        {
            var plan = new BackupPlan();
            plan.Target.Path = target;
            plan.Target.DeviceInfo = new DeviceInfo { Name = "Disk" };
            // Both source folders are included, each given with a trailing slash; extra items are
            // set after them, and the plan is saved before any engine reads it.
            plan.Source.Set(new BackupFolder { Path = dir + "/src1/", Included = true });
            plan.Source.Set(new BackupFolder { Path = dir + "/src2/", Included = true });
            foreach (IBackupItem item in items)
                plan.Source.Set(item);
            BackupPlanService.Save(plan);
            return plan;
        }

        // Starts the Dropbox stand-in; the plan's target signs in to it, as the Dropbox part's sign-in does.
        BackupPlan OnDropbox(string target)
        {
            dropbox = new DropboxServer();
            BackupPlan plan = SavedPlan(target);
            // The sign-in is stored in the target's config file in the plan folder, named by the
            // target's ID.
            DropboxServer.SignIn(plan.Target.Path, Path.Combine(BackupPlanService.PlanPath, plan.Target.ID + ".config"));
            return plan;
        }

        BackupPlan BackedUp(string target = null, params IBackupItem[] items)
        {
            return BackedUp(SavedPlan(target ?? dir + "/target/", items));
        }

        BackupPlan BackedUp(BackupPlan plan)
        {
            using (var engine = new Engine())
                engine.PerformBackup(plan.ID);
            return plan;
        }

        class RestorePlan : IRestorePlan
        {
            public string BackupStorePath { get; set; }
            public int BackupDateIndex { get; set; }
            public IBackupSource Source { get; set; }
            /// <summary>
            /// Source must be a BackupSource, or the cast throws InvalidCastException.
            /// </summary>
            public bool IsIncluded(string path, string file) { return ((BackupSource)Source).IsIncluded(path, file); }
            public string RestoreTo { get; set; }
            public bool IsPreview { get; set; }
        }

        [DllImport("libc")]
        static extern int symlink(string target, string link);

        [Fact]
        public void BackupRaisesItsEventsAndIsListed()
        {
            BackupPlan plan = BackedUp();

            // 100030 is 10 + 20 + 100000 bytes. After "started" at index 0, Log alternates a file
            // entry and an ended entry per file, so odd indexes hold the three names in an order
            // the test does not fix.
            Assert.Equal("started 100030", Log[0]);
            Assert.Equal(new[] { "file /src1/a.txt", "file /src1/sub/b.txt", "file /src2/c.bin" }, Log.Where((l, i) => i % 2 == 1).OrderBy(l => l, StringComparer.Ordinal));
            Assert.Equal(new[] { "ended", "ended", "ended" }, Log.Where((l, i) => i > 0 && i % 2 == 0));
            Assert.Equal(100030, progress);
            using (var engine = new Engine())
            {
                Assert.InRange(Assert.Single(engine.ListDates(plan)), DateTime.Now.AddMinutes(-1), DateTime.Now);

                FileLister lister = engine.GetFileLister(plan, 0);
                lister.ListFiles(dir + "/src1/");
                // Folders are listed with a trailing backslash, files with their size.
                Assert.Equal(new[] { dir + "/src1/a.txt 10", dir + "/src1/sub\\ folder" },
                    lister.FileList.Select(f => f.Name + (f.IsFolder ? " folder" : " " + f.Size)).OrderBy(n => n, StringComparer.Ordinal));

                // src1, src2 and src1/sub
                lister.ListBaseFolders();
                Assert.Equal(3, lister.FileList.Count(f => f.IsFolder));
            }
        }

        [Fact]
        public void ABackupLeavesOutWhatThePlanExcludesAndTheBlacklistNames()
        {
            Write("src1/x.tmp", 1);
            Write("src1/sub/keep.txt", 1);
            Write("src2/Thumbs.db", 1);
            Write("src2/~$c.docx", 1);
            Write("src2/.local/share/Trash/files/old.txt", 1);
            // sub is excluded but keep.txt inside it is included, and c.bin is excluded by name;
            // x.tmp, Thumbs.db, ~$c.docx and the Trash file go without being named in the plan.
            // What remains is a.txt (10) and keep.txt (1), so the job starts with 11.
            BackedUp(null, new BackupFolder { Path = dir + "/src1/sub/", Included = false },
                new BackupFile { Path = dir + "/src1/sub/", Name = "keep.txt", Included = true },
                new BackupFile { Path = dir + "/src2/", Name = "c.bin", Included = false });

            Assert.Equal("started 11", Log[0]);
            Assert.Equal(new[] { "file /src1/a.txt", "file /src1/sub/keep.txt" }, Log.Where(l => l.StartsWith("file")).OrderBy(l => l, StringComparer.Ordinal));
        }

        [Fact]
        public void EachRestoreFormPutsTheFilesBack()
        {
            // a.txt is a prefix of this name; both must restore as separate files.
            Write("src1/a.txt2", 5);
            BackupPlan plan = BackedUp();
            using (var engine = new Engine())
            {
                // Restoring by date index puts each source folder under the target by its own name
                // (r1/src1/...), while a RestorePlan keeps the full source path below RestoreTo.
                engine.PerformRestore(plan, 0, dir + "/r1");
                AssertSame("src1/sub/b.txt", dir + "/r1/src1/sub/b.txt");
                AssertSame("src2/c.bin", dir + "/r1/src2/c.bin");

                var restorePlan = new RestorePlan { BackupStorePath = plan.Target.Path, Source = plan.Source, RestoreTo = dir + "/r2/" };
                Log.Clear();
                engine.PerformRestore(restorePlan);
                // 100035 is the 100030 of the three files plus a.txt2's 5 bytes.
                Assert.Equal("started 100035", Log[0]);
                AssertSame("src1/a.txt", dir + "/r2" + dir + "/src1/a.txt");
                AssertSame("src1/a.txt2", dir + "/r2" + dir + "/src1/a.txt2");

                File.Delete(dir + "/src1/sub/b.txt");
                // An empty RestoreTo restores to the original paths, bringing the deleted b.txt
                // back.
                restorePlan.RestoreTo = "";
                engine.PerformRestore(restorePlan);
                Assert.True(File.Exists(dir + "/src1/sub/b.txt"));
            }
        }

        [Fact]
        public void ASecondBackupAddsADateThatDiskCleanupOrPruneRemoves()
        {
            BackupPlan plan = BackedUp();
            using (var engine = new Engine())
                engine.PerformBackup(plan.ID);
            using (var engine2 = new Engine())
            {
                List<DateTime> dates = engine2.ListDates(plan);
                Assert.Equal(2, dates.Count);

                // The range from dates[1] to dates[1] removes just that backup.
                engine2.StartDiskCleanup(plan, new PruningData { BeginDate = dates[1], EndDate = dates[1] });
                Assert.Equal(new[] { dates[0] }, engine2.ListDates(plan));

                // With no range, prune removes the oldest backup while more than one is kept.
                engine2.Prune(plan);
                Assert.Equal(new[] { dates[0] }, engine2.ListDates(plan));
                // A third backup makes two dates again; pruning then drops dates[0] as the oldest.
                engine2.PerformBackup(plan.ID);
                engine2.Prune(plan);
                Assert.NotEqual(dates[0], Assert.Single(engine2.ListDates(plan)));
            }
        }

        [Fact]
        public void ACloudTargetKeepsBlockFilesThatRestore()
        {
            BackupPlan plan = BackedUp(OnDropbox(@"dropbox:u1\store\"));
            // c.bin is kept as a folder named .c.bin holding metadata.json, under a subfolder of
            // store in the Dropbox folder.
            Assert.True(File.Exists(Directory.GetDirectories(dropbox.Folder + "/store")[0] + "/1/.c.bin/metadata.json"));

            using (var engine = new Engine())
                engine.PerformRestore(plan, 0, dir + "/r");
            AssertSame("src2/c.bin", dir + "/r/src2/c.bin");
            AssertSame("src1/sub/b.txt", dir + "/r/src1/sub/b.txt");
        }

        [Fact]
        public void AMissingTargetReportsErrorTargetMissingAndCancelsTheJob()
        {
            BackedUp(OnDropbox(@"dropbox:u1\missing\store\"));
            // The error is the only entry: no started, file or ended event follows.
            Assert.Equal(new[] { "error " + Status.ErrorCode.ErrorTargetMissing }, Log);
        }

        [Fact]
        public void AFileThatCannotBeReadRaisesItsOwnErrorAndTheBackupGoesOn()
        {
            fileStarted = name => { if (name.EndsWith("a.txt")) File.Delete(name); };
            BackedUp();
            // a.txt is deleted as its FileStarted fires, so its read fails between its file and
            // ended entries. The 8 entries are started, three file, three ended and this error, so
            // the other files still back up.
            Assert.Equal(new[] { "file /src1/a.txt", "error ErrorFileRead", "ended" }, Log.SkipWhile(l => l != "file /src1/a.txt").Take(3));
            Assert.Equal(8, Log.Count);
        }

        [Fact]
        public void AFullDiskIsErrorTargetFullAndCancelsOnlyItsJob()
        {
            BackupPlan plan = BackedUp();
            Directory.CreateDirectory(dir + "/r/src1");
            // Writes to /dev/full fail with ENOSPC, so restoring a.txt through this link meets a
            // full disk.
            symlink("/dev/full", dir + "/r/src1/a.txt");
            Log.Clear();

            using (var engine = new Engine())
                engine.PerformRestore(plan, 0, dir + "/r");
            // Nothing follows ended, and src2 is never restored: the job stopped after a.txt.
            Assert.Equal(new[] { "file /r/src1/a.txt", "error " + Status.ErrorCode.ErrorTargetFull, "error ErrorFileWrite", "ended" }, Log.SkipWhile(l => l != "file /r/src1/a.txt"));
            Assert.False(Directory.Exists(dir + "/r/src2"));

            // The next job in the same process runs.
            using (var engine = new Engine())
            {
                engine.PerformBackup(plan.ID);
                Assert.Equal(2, engine.ListDates(plan).Count);
            }
        }

        [Fact]
        public void BreakupFileWritesReadsSeeksRenamesAndRemoves()
        {
            OnDropbox(@"dropbox:u1\");
            // 300000 bytes counting 0 to 255 over and over.
            byte[] data = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray(), read = new byte[data.Length];
            using (var file = new BreakupFile(@"dropbox:u1\x.dat"))
                file.Write(data, data.Length);
            Assert.True(Directory.Exists(dropbox.Folder + "/.x.dat"));

            using (var file = new BreakupFile(@"dropbox:u1\x.dat"))
            {
                // Asking for 10 bytes past the end reads only the 300000 present; Seek(-10, 2)
                // counts from the end and returns the new position, 299990.
                Assert.Equal(data.Length, file.Read(read, read.Length + 10));
                Assert.Equal(data, read);
                Assert.Equal(data.Length - 10, file.Seek(-10, 2));
                Assert.Equal(10, file.Read(read, 100));
                Assert.Equal(data.Skip(data.Length - 10), read.Take(10));
            }
            // Where nothing was written yet a block reads as zeros, not as the block read before it.
            using (var file = new BreakupFile(@"dropbox:u1\z.dat"))
            {
                file.Write(data, 10);
                // 10 bytes went to offset 0 and 1 byte goes to 262149; the 5 bytes read back from
                // 262144 were never written and must be zeros.
                file.Seek(262144 + 5, 0);
                file.Write(data, 1);
                file.Seek(262144, 0);
                Assert.Equal(5, file.Read(read, 5));
                Assert.Equal(new byte[5], read.Take(5));
            }

            BreakupFile.Rename(@"dropbox:u1\x.dat", @"dropbox:u1\y.dat");
            Assert.True(BreakupFile.Exists(@"dropbox:u1\y.dat") && !BreakupFile.Exists(@"dropbox:u1\x.dat"));
            BreakupFile.Remove(@"dropbox:u1\y.dat");
            Assert.False(BreakupFile.Exists(@"dropbox:u1\y.dat"));
        }
    }
}

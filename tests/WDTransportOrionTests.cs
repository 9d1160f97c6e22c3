/*
 * Tests the device transport plug-in, loaded through SessionFactory, against the fixed-port device
 * script and its central server. ConfigFile writes the session config a device set-up would leave,
 * with the auth code encrypted, and LoggedIn builds a session from a fresh config and logs it in;
 * each test disposes its sessions. The tests cover how credentials are stored, folder and file
 * work checked against the fixture's folder, storage and limit figures, the change journal, and a
 * full backup run of ZaldeLix.exe under Mono onto the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using WDTransport;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransport.Helpers;
using Xunit;

namespace Tests
{
    // The device transport plug-in (out/Plugins/WDTransportOrion.dll) through SessionFactory, against the device
    // stand-in on 127.0.0.1:80 with the central server on 127.0.0.1:443 (the OrionServer setting).
    public class WDTransportOrionTests : IClassFixture<OrionDeviceOnFixedPorts>
    {
        /// <summary>
        /// Only Url and Folder are used here, so the base type is enough.
        /// </summary>
        readonly OrionDevice _device;

        public WDTransportOrionTests(OrionDeviceOnFixedPorts device)
        {
            _device = device;
        }

        // A session config file as the device's set-up leaves it: which device, where, and as whom (no auth code when null).
        static string ConfigFile(string path, Uri url, string authCode = OrionDevice.AuthCode)
        {
            // The auth code is encrypted the same way the plug-in stores it; with null the
            // DeviceUserAuthCode key is left out altogether.
            File.WriteAllText(path, string.Format("<configuration><appSettings><add key=\"Url\" value=\"{0}\" />" +
                "<add key=\"DeviceTypeUrn\" value=\"{1}\" /><add key=\"DeviceUser\" value=\"{2}\" />{3}</appSettings></configuration>",
                url, OrionDevice.Urn, OrionDevice.User, authCode == null ? "" :
                "<add key=\"DeviceUserAuthCode\" value=\"" + authCode.ConvertToSecureString().ConvertToEncryptedString() + "\" />"));
            // Returned so a call can pass the written path straight on.
            return path;
        }

        // Disposed at the end of each test: an undisposed device client logs out from its finalizer and holds up the exit.
        ISessionAuthentication LoggedIn(string path)
        {
            // Each call writes a new config in a new temporary folder, so sessions never share
            // stored credentials.
            var session = (ISessionAuthentication)SessionFactory.GetSession(path, ConfigFile(Path.Combine(Run.TempFolder(), "s.config"), _device.Url));
            session.Login();
            return session;
        }

        [Fact]
        public void AnOrionPathGetsASessionThatStoresItsCredentialsAndSignsIn()
        {
            string config = Path.Combine(Run.TempFolder(), "new.config");
            // The config file does not exist yet, so the session starts with no credentials.
            var session = (ISessionAuthentication)SessionFactory.GetSession("orion:u1/Public/", config);
            Assert.Equal("WDTransportOrion.Factories.OrionSession", session.GetType().FullName);
            Assert.NotNull(((dynamic)session).Blacklist);
            Assert.False(session.HasValidCredentials);
            Assert.Throws<UnauthorizedAccessException>(() => session.Authorize((s, user, secret) => false));
            // The callback hands over the user and the secret through the setters it is given;
            // returning true stores them.
            session.Authorize((s, user, secret) => { user("u1"); secret("a1".ConvertToSecureString()); return true; });
            Assert.True(session.HasValidCredentials);

            var stored = SessionConfigurationHelper.CreateOrOpenSessionConfiguration(config, null).AppSettings.Settings;
            Assert.Equal("u1", stored["DeviceUser"].Value);
            // The user is kept as is; the auth code is kept encrypted and decrypts back to "a1".
            Assert.Equal("a1", stored["DeviceUserAuthCode"].Value.ConvertToEncryptedSecureString().ConvertToUnsecureString());

            // A fresh config with the right code logs in and is disposed at once.
            LoggedIn("orion:u1/Public/").Dispose();
            // The same config rewritten with a wrong code: the login fails with a 401 response.
            var wrong = (ISessionAuthentication)SessionFactory.GetSession("orion:u1/Public/", ConfigFile(config, _device.Url, "wrong"));
            var e = Assert.Throws<WebException>(() => wrong.Login());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
        }

        [Fact]
        public void AConfigThatNamesTheDeviceButHoldsNoAuthCodeYetGetsASessionThatAuthorizeCompletes()
        {
            // A config with no auth code key.
            string config = ConfigFile(Path.Combine(Run.TempFolder(), "s.config"), _device.Url, null);
            using (var session = (ISessionAuthentication)SessionFactory.GetSession("orion:u1/Public/", config))
            {
                Assert.False(session.HasValidCredentials);
                // Authorize adds the missing auth code, after which the session logs in.
                session.Authorize((s, user, secret) => { user("u1"); secret("a1".ConvertToSecureString()); return true; });
                session.Login();
                Assert.True(session.Folder.Exists);
            }
        }

        [Fact]
        public void FoldersAndFilesAreMadeListedWrittenReadMovedAndDeletedOnTheDevice()
        {
            // Backslashes work as separators in the path; t under Public does not exist yet.
            using (ISession session = LoggedIn(@"orion:u1\Public\t\"))
            {
                IFolder folder = session.Folder;
                Assert.False(folder.Exists);
                folder.CreateFullPath();
                IFolder sub = folder.Folder("sub");
                sub.Create();
                IFile file = sub.File("a.bin");
                // 3000 bytes whose values run 0 to 255 and wrap, so the offsets of any range can
                // be checked.
                byte[] bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
                using (IStream stream = file.OpenWrite())
                {
                    stream.Write(bytes, bytes.Length);
                    stream.FinishWrite();
                }
                string disk = Path.Combine(_device.Folder, "Public", "t", "sub");
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(disk, "a.bin")));
                // A file named by a path relative to folder, filled by copying file; Copy is
                // reached through dynamic.
                IFile copy = folder.File("sub/b.bin");
                ((dynamic)copy).Copy(file, CancellationToken.None);

                Assert.Equal(new[] { "sub" }, WDTransportTests.Names(folder.Items()));
                Assert.Equal(new[] { "a.bin", "b.bin" }, WDTransportTests.Names(sub.Items()));
                // The files filter with the pattern "b*" leaves only b.bin.
                Assert.Equal(new[] { "b.bin" }, WDTransportTests.Names(sub.Items(FilterBy.Files, "b*")));

                // The destination is a full orion path.
                copy.Move("orion:u1/Public/t/moved.bin", false);
                // The cursor listing, filtered to folders and then to files, shows the moved file
                // at t's top level.
                Assert.Equal(new[] { "sub" }, WDTransportTests.Names(((IFolder2)folder).ItemsFromCursor(null, FilterBy.Folder).Items(null, CancellationToken.None)));
                Assert.Equal(new[] { "moved.bin" }, WDTransportTests.Names(((IFolder2)folder).ItemsFromCursor(null, FilterBy.Files).Items(null, CancellationToken.None)));
                var buffer = new byte[4000];
                // File also accepts a full orion path.
                using (IStream stream = session.Folder.File("orion:u1/Public/t/moved.bin").OpenRead())
                {
                    stream.Seek(1000);
                    // After seeking to 1000 only 3000 - 1000 = 2000 bytes remain, so the read
                    // returns 2000 though the buffer holds 4000.
                    Assert.Equal(2000, stream.Read(buffer, buffer.Length));
                }
                Assert.Equal(bytes.Skip(1000), buffer.Take(2000));
                Assert.False(File.Exists(Path.Combine(disk, "b.bin")));

                Assert.True(file.Exists);
                file.Delete();
                Assert.False(file.Exists);
                Assert.False(sub.File("a.bin").Exists);
                sub.Delete(); // its Create made it known to exist
                Assert.False(Directory.Exists(disk));
                sub.Create();
                Assert.True(Directory.Exists(disk));
                // t still holds sub and moved.bin; deleting it removes them as well.
                session.Folder.Folder("orion:u1/Public/t/").Delete();
                Assert.False(Directory.Exists(Path.GetDirectoryName(disk)));
            }
        }

        [Fact]
        public void StorageInfoVersionAndLimitsComeFromTheDeviceAndTheCentralServer()
        {
            using (ISession device = LoggedIn("orion:u1/Public/"))
            {
                dynamic session = device;
                // The same version the API's GetFirmwareVersion returns.
                Assert.Equal(new Version(1, 2, 3, 104), session.VersionInfo);
                IStorageInfo info = session.StorageInfo;
                var disk = new DriveInfo(_device.Folder);
                // The total capacity is that of the drive holding the fixture's folder.
                Assert.Equal((ulong)disk.TotalSize, info.TotalCapacity);
                Assert.True(info.FreeCapacity > 0 && info.FreeCapacity <= info.TotalCapacity);
                Assert.Equal(OrionDeviceOnFixedPorts.FileSizeLimit, session.FileSizeLimit);
                // The session's rate is the relay's divided by 8: 8000000 / 8 = 1000000.
                Assert.Equal(OrionDeviceOnFixedPorts.DataRateLimit / 8, session.DataRateLimit);
            }
        }

        [Fact]
        public void TheJournalReportsWhatChangedAfterItsCursor()
        {
            using (ISession device = LoggedIn("orion:u1/Public/j/"))
            {
                dynamic session = device;
                IFolder folder = device.Folder;
                folder.CreateFullPath();
                // An empty file made before the cursor, so it is not reported later.
                folder.File("old.bin").OpenWrite().FinishWrite();
                Thread.Sleep(1100); // the cursor is in seconds
                IJournal journal = session.CreateJournal();
                // The cursor is taken once playback is initialized.
                Assert.True(journal.InitializeForPlayback());
                string cursor = journal.Cursor;

                folder.Folder("new").Create();
                folder.File("new/a.bin").OpenWrite().FinishWrite();
                var changes = new List<string>();
                journal.NotifyChanges((item, reasons) => changes.Add(item.Name + ":" + reasons), CancellationToken.None);
                // Only what was made after the cursor is reported, in the order it was made.
                Assert.Equal(new[] { "new:FileCreate", "a.bin:FileCreate" }, changes);
                // The journal's cursor is not behind the one taken before the changes.
                Assert.True(journal.CompareCursor(cursor) >= 0);

                folder.File("new/a.bin").Delete();
                changes.Clear();
                journal.NotifyChanges((item, reasons) => changes.Add(item.Name + ":" + reasons), CancellationToken.None);
                // Other entries may come with it; only the delete is required.
                Assert.Contains("a.bin:FileDelete", changes);
            }
        }

        [Fact]
        public void AStaleJournalCursorListsAgainFromTheStartAndADeletedShareIsReported()
        {
            using (ISession device = LoggedIn("orion:u1/Public/stale/"))
            using (ISession gone = LoggedIn("orion:u1/Gone/"))
            {
                device.Folder.CreateFullPath();
                device.Folder.File("a.bin").OpenWrite().FinishWrite();
                IJournal journal = ((dynamic)device).CreateJournal();
                journal.Cursor = "1"; // older than the device's metadata
                var changes = new List<string>();
                journal.NotifyChanges((item, reasons) => changes.Add(item.Name + ":" + reasons), CancellationToken.None);
                // Listed again from the start, the share shows only its file, as a creation.
                Assert.Equal(new[] { "a.bin:FileCreate" }, changes);

                journal = ((dynamic)gone).CreateJournal();
                Assert.Throws<ShareDeletedException>(() => journal.NotifyChanges((item, reasons) => { }, CancellationToken.None));
            }
        }

        [Fact]
        public void ZaldeLixBacksUpAFolderToAnOrionTargetAndTheVersionLandsOnTheDevice()
        {
            // The plans go under config/ObsaVio/WD Backup because XDG_CONFIG_HOME is set to
            // dir/config when the program runs.
            string dir = Run.TempFolder(), plans = Path.Combine(dir, "config", "ObsaVio", "WD Backup");
            Directory.CreateDirectory(dir + "/src/sub");
            File.WriteAllText(dir + "/src/sub/b.txt", "second");
            Directory.CreateDirectory(plans);
            // The plan backs up dir/src/ to the orion path Public/Backups on the device behind
            // target1.
            File.WriteAllText(Path.Combine(plans, "plan1.backup_plan"), @"{
  ""planID"": ""plan1"",
  ""target"": {
    ""targetID"": ""target1"",
    ""path"": ""orion:u1/Public/Backups/"",
    ""deviceInfo"": { ""__type"": ""DeviceInfo:#ObsaVio.Backup"", ""name"": ""Storage device"", ""deviceUniqueID"": ""device1"" }
  },
  ""source"": { ""sources"": [ { ""__type"": ""BackupFolder:#ObsaVio.Backup"", ""included"": true, ""path"": """ + dir + @"/src/"" } ] }
}");
            // The target's session config is named after the plan's targetID.
            ConfigFile(Path.Combine(plans, "target1.config"), _device.Url);

            string output;
            // Runs the plan unscheduled with the working folder and XDG_CONFIG_HOME set, and
            // expects exit code 0.
            Assert.Equal(0, Run.Mono(Path.Combine(Run.Out, "ZaldeLix.exe"), "plan1 unscheduled", out output, dir, 120000, "XDG_CONFIG_HOME", dir + "/config"));
            // Exactly one version folder is made under Backups.
            string version = Directory.GetDirectories(Path.Combine(_device.Folder, "Public", "Backups")).Single();
            // The program's output is the message if the manifest is missing.
            Assert.True(File.Exists(Path.Combine(version, "manifest")), output);
            // The source files sit under the version's folder 0, keeping their paths relative to
            // the source.
            Assert.Equal("second", File.ReadAllText(Path.Combine(version, "0", "sub", "b.txt")));
        }
    }
}

/*
 * Integration tests for the Orion client library, run against a Python device script started on
 * the loopback address. OrionDevice launches that script with a temporary folder as the device's
 * storage, points Orion's static Logger at another temporary folder, and kills the process when
 * xUnit disposes the class fixture. Every test in a class therefore shares one process and one
 * folder. The file tests make clients through Connect and check each result both through the API
 * and on disk in the fixture's folder. OrionDeviceOnFixedPorts runs the same script on port 80
 * with a central server on 443, and the purpose tests use it for settings, users, shares,
 * firmware, RAID, registration and the central server.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WDLog;
using WDOrionAPI;
using WDOrionAPI.Serializable;
using Xunit;

namespace Tests
{
    // The device stand-in (stubs/OrionDevice) on 127.0.0.1 with its files in a temporary folder; Orion logs there too.
    public class OrionDevice : IDisposable
    {
        /// <summary>
        /// The script gets these on its command line, so Connect's defaults log in; Urn is the
        /// device type that Connect passes to CreateInstanceById.
        /// </summary>
        public const string User = "u1", AuthCode = "a1", Urn = "urn:schemas-upnp-org:device:WdNAS:1";
        public readonly int Port;
        /// <summary>
        /// The tests of a class share this folder, so each test works under its own paths (Usage,
        /// Public/docs, Public/r.bin, Meta) to keep out of the others' way.
        /// </summary>
        public readonly string Folder = Run.TempFolder();
        readonly Process _process;

        /// <summary>
        /// The default fixture takes a free port from Run.FreePort and passes no extra script
        /// options.
        /// </summary>
        public OrionDevice() : this(Run.FreePort(), "") { }

        /// <summary>
        /// Used directly only by the fixed-port subclass, which supplies its own port and options.
        /// </summary>
        protected OrionDevice(int port, string options)
        {
            Port = port;
            // The tests write under /Public and read the results back from Folder/Public, so the
            // share's folder is made before the script starts.
            Directory.CreateDirectory(Path.Combine(Folder, "Public"));
            // The arguments are the port, the folder in quotes so a path with spaces stays one
            // argument, the user, the auth code, and then any extra options.
            _process = Run.Python(Path.Combine(Run.RepoRoot, "stubs", "OrionDevice", "orion_device.py"),
                string.Format("{0} \"{1}\" {2} {3} {4}", port, Folder, User, AuthCode, options));
            // Orion.Logger is static, so every fixture built replaces the logger for the whole
            // process; AppName gets its own fresh temporary folder.
            var settings = new NameValueCollection { { "AppName", Run.TempFolder() }, { "LogFileName", "Orion.log" } };
            Orion.Logger = new Logger(settings);
        }

        /// <summary>
        /// Built from Port on each call; the file tests and the transport config files both address
        /// the device through it.
        /// </summary>
        public Uri Url { get { return new Uri("http://127.0.0.1:" + Port + "/"); } }

        // As the transport plug-in makes its client.
        public Orion Connect(string user = User, string authCode = AuthCode)
        {
            // Each call makes a new client that the caller must dispose; passing other credentials
            // lets a test check a refused login.
            return Orion.CreateInstanceById(Urn, Url, user, authCode, 300000);
        }

        public void Dispose()
        {
            // WaitForExit follows Kill so the process no longer holds its port once Dispose
            // returns.
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit builds one OrionDevice for this class and hands the same instance to each test's
    /// constructor.
    /// </summary>
    public class WDOrionAPITests : IClassFixture<OrionDevice>
    {
        readonly OrionDevice _device;

        public WDOrionAPITests(OrionDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Every test string is plain ASCII, so the byte count equals the string length, which the
        /// write calls pass as their count.
        /// </summary>
        static byte[] Bytes(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        [Fact]
        public void LogsInAndOut_AndAWrongAuthCodeFailsTheLogin()
        {
            using (Orion orion = _device.Connect())
            {
                // The script answers this login with "admin"; no writer is passed.
                Assert.Equal("admin", orion.Login((TextWriter)null));
                Assert.True(orion.LoginSuccess);
                // Logout must clear LoginSuccess even though the client stays open.
                orion.Logout();
                Assert.False(orion.LoginSuccess);
            }
            using (Orion orion = _device.Connect(authCode: "wrong"))
            {
                // A wrong auth code surfaces as a WebException whose response carries 401, and
                // LoginSuccess stays false.
                var e = Assert.Throws<WebException>(() => orion.Login((TextWriter)null));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
                Assert.False(orion.LoginSuccess);
            }
        }

        [Fact]
        public void ReadsTheFirmwareVersionAndTheStorageUsage()
        {
            using (Orion orion = _device.Connect())
            {
                // Ten bytes in an .mp3 file on a share named Usage, so that share's total and
                // music figures should both be 10.
                orion.PutRange("/Usage/a.mp3", 0, Bytes("0123456789"), 10);

                Assert.Equal(new Version(1, 2, 3, 104), orion.GetFirmwareVersion());
                StorageUsage usage = orion.GetStorageUsage();
                ShareUsageEntry share = usage.Shares.Single(s => s.ShareName == "Usage");
                Assert.Equal(10ul, share.Usage);
                Assert.Equal(10ul, share.Music);
                // Other tests may already have written files, so the device total is only checked
                // to be at least the 10 bytes written here and below the size.
                Assert.True(usage.Size > usage.Usage && usage.Usage >= 10);
            }
        }

        [Fact]
        public void CreatesListsMovesAndDeletesFoldersAndFiles()
        {
            using (Orion orion = _device.Connect())
            {
                // One call makes the nested path; docs is listed afterwards, so the parent is
                // created as well.
                orion.CreateDirectory("/Public/docs/sub/");
                orion.CreateDirectory("/Public/docs/sub/"); // exists: the 403 is ignored
                orion.PutRange("/Public/docs/a.txt", 0, Bytes("abc"), 3);
                // Times are seconds since the epoch; this one is read back both through the
                // listing and through GetDirInfo.
                orion.UpdateDirectoryModifiedTime("/Public/docs/sub", 1500000000);
                // UpdateFileModifiedTime returns the time it set.
                Assert.Equal(1500000100u, orion.UpdateFileModifiedTime("/Public/docs/a.txt", 1500000100));

                var listing = orion.GetDirListing("/Public/docs");
                // Directory paths in a listing end in '/', file paths do not.
                Assert.Equal("/Public/docs/sub/", listing.Directories.Single().FullPath);
                Assert.Equal(1500000000u, listing.Directories.Single().ModifiedTime);
                Assert.Equal("/Public/docs/a.txt", listing.Files.Single().FullPath);
                Assert.Equal(1500000000u, orion.GetDirInfo("/Public/docs/sub/").Modified);

                // The last argument sets the moved file's modified time, read back as 1500000200
                // below.
                orion.MoveFile("/Public/docs/a.txt", "/Public/docs/sub/b.txt", false, null, 1500000200);
                // A backslash destination also works: the file is then found under /Public/moved/.
                orion.MoveDirectory("/Public/docs/sub", "\\Public\\moved\\");
                // GetFileInfo gives null for a missing path rather than throwing.
                Assert.Null(orion.GetFileInfo("/Public/docs/sub/b.txt"));
                var moved = orion.GetFileInfo("/Public/moved/b.txt");
                Assert.Equal(3ul, moved.Size);
                Assert.Equal(1500000200u, moved.Modified);
                Assert.Equal("b.txt", moved.Name);

                orion.DeleteFile("/Public/moved/b.txt");
                orion.DeleteFile("/Public/moved/b.txt"); // gone: the 404 is ignored
                // docs is empty by now: both its file and its sub folder were moved out.
                orion.DeleteDirectory("/Public/moved/");
                orion.DeleteDirectory("/Public/docs/");
                // A missing directory gives null from GetDirInfo and from GetDirListing alike.
                Assert.Null(orion.GetDirInfo("/Public/moved/"));
                Assert.Null(orion.GetDirListing("/Public/docs"));
            }
        }

        [Fact]
        public void WritesAFileInRangesAndReadsItBackInRanges()
        {
            using (Orion orion = _device.Connect())
            {
                // Six bytes at offset 0, five at offset 6 (with a modified time), then one byte
                // over offset 0: the file becomes "Jello world", 11 bytes, because writing inside
                // the file keeps its length.
                orion.PutRange("/Public/r.bin", 0, Bytes("hello "), 6);
                orion.PutRange("/Public/r.bin", 6, Bytes("world"), 5, 1500000000);
                orion.PutRange("/Public/r.bin", 0, Bytes("J"), 1);

                var chunk = new byte[8];
                // GetRange(path, offset, buffer, count) returns the number of bytes read: offset
                // 3, count 5 gives bytes 3 to 7 of "Jello world", that is "lo wo".
                Assert.Equal(5, orion.GetRange("/Public/r.bin", 3, chunk, 5));
                Assert.Equal("lo wo", Encoding.ASCII.GetString(chunk, 0, 5));
                // Offset 8 asks for 8 bytes but only 11 - 8 = 3 remain, so the call returns 3 and
                // the buffer starts with "rld".
                Assert.Equal(3, orion.GetRange("/Public/r.bin", 8, chunk, 8));
                Assert.Equal("rld", Encoding.ASCII.GetString(chunk, 0, 3));
                Assert.Equal(0, orion.GetRange("/Public/r.bin", 11, chunk, 8)); // past the end: the 416 means no more
                Assert.Equal(1, orion.GetRange("/Public/r.bin", 0, chunk, 1)); // one byte is a range too, not the whole file
                Assert.Equal((byte)'J', chunk[0]);
                Assert.Equal(11ul, orion.GetFileInfo("/Public/r.bin").Size);
                // The file on disk matches, so every range landed in place in one file.
                Assert.Equal("Jello world", File.ReadAllText(Path.Combine(_device.Folder, "Public", "r.bin")));
            }

            // A device whose reply ends before its announced length: the read fails.
            var cut = new TcpListener(IPAddress.Loopback, 0);
            cut.Start();
            Task.Run(() =>
            {
                using (TcpClient client = cut.AcceptTcpClient())
                {
                    // A single read takes the request without parsing it; the reply follows
                    // whatever was asked.
                    client.GetStream().Read(new byte[4096], 0, 4096);
                    // The header announces ten bytes but only three follow, and the using block
                    // then closes the connection.
                    byte[] reply = Bytes("HTTP/1.1 206 Partial Content\r\nContent-Length: 10\r\n\r\nabc");
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            });
            // This client is made directly from the listener's port, not through a fixture.
            using (Orion orion = Orion.CreateInstanceById("default", new Uri("http://127.0.0.1:" + ((IPEndPoint)cut.LocalEndpoint).Port + "/"), OrionDevice.User, OrionDevice.AuthCode))
            {
                // The read runs on a task so a hang cannot stall the test; Wait gives up after 10
                // seconds.
                Task<long> read = Task.Run(() => orion.GetRange("/Public/r.bin", 0, new byte[10], 10));
                // Wait wraps the task's failure in an AggregateException; if it timed out instead,
                // Wait would return false and Assert.Throws would fail.
                Assert.IsType<IOException>(Assert.Throws<AggregateException>(() => read.Wait(10000)).InnerException);
            }
            cut.Stop();
        }

        [Fact]
        public void ListsChangesFromTheMetadataSinceATime()
        {
            using (Orion orion = _device.Connect())
            {
                // Two files and an empty folder, all made before the cursor that the first listing
                // returns.
                orion.PutRange("/Meta/old/a.bin", 0, Bytes("a"), 1);
                orion.PutRange("/Meta/old/b.bin", 0, Bytes("bb"), 2);
                orion.CreateDirectory("/Meta/gone");
                Thread.Sleep(1100); // the cursor is in seconds: these were made before it
                // Since 0 lists everything: the files first, then the folders, because Changes
                // puts the directory rows after the file rows.
                var all = Changes(orion, 0, out uint cursor);
                Assert.Equal(new[] { "/Meta/old/a.bin", "/Meta/old/b.bin", "/Meta/gone", "/Meta/old" }, all.Select(i => i.FullPath));

                // After the cursor: a new file in old, and gone deleted; old itself is then listed
                // as changed but not deleted.
                orion.PutRange("/Meta/old/c.bin", 0, Bytes("ccc"), 3);
                orion.DeleteDirectory("/Meta/gone");
                var changes = Changes(orion, cursor, out cursor);
                Assert.Equal(new[] { "/Meta/old/c.bin:False", "/Meta/gone:True", "/Meta/old:False" }, changes.Select(i => i.FullPath + ":" + i.IsDeleted));
                // The first entry is a file row, so it can be cast to MetaDbInfoFile to read its
                // size.
                Assert.Equal(3ul, ((MetaDbInfoFile)changes[0]).Size);
            }
        }

        // Pages through metadb_info one row of each kind at a time, as the transport's listing does.
        static List<MetaDbInfoItem> Changes(Orion orion, uint since, out uint cursor)
        {
            var context = new MetaDbInfoContext(1, 1);
            var items = new List<MetaDbInfoItem>();
            var dirs = new List<MetaDbInfoItem>();
            // GetInfo advances the context through ref and clears MoreMetaDbInfo once the last
            // page has been read.
            while (context.MoreMetaDbInfo)
            {
                MetaDbInfo info = orion.GetInfo("/Meta/", ref context, since);
                items.AddRange(info.Files);
                dirs.AddRange(info.Directories);
            }
            // The update time from the last page becomes the cursor the next call passes as since.
            cursor = (uint)context.LastDbUpdateTime.Value;
            // Files come before directories in the result, the order the assertions expect.
            return items.Concat(dirs).ToList();
        }
    }
}

namespace Tests
{
    // The stand-in on the fixed addresses: the device on http port 80 (a MyBookLive) and the central server on https port 443,
    // whose relay limits are not those the client falls back to.
    public class OrionDeviceOnFixedPorts : OrionDevice
    {
        /// <summary>
        /// These go to the script on its command line; the tests compare the central server's relay
        /// figures against them.
        /// </summary>
        public const string Email = "owner@mail.example", Password = "secret";
        public const ulong DataRateLimit = 8000000, FileSizeLimit = 100000000;

        /// <summary>
        /// The device listens on port 80 and the central server on 443, with the account and relay
        /// limits given as options.
        /// </summary>
        public OrionDeviceOnFixedPorts()
            : base(80, "--central 443 --model MyBookLive --account " + Email + ":" + Password + " --relay " + DataRateLimit + ":" + FileSizeLimit) { }
    }

    // Makes each request as the default does, and keeps its address.
    class UrlRecorder : IWebRequestCreate
    {
        /// <summary>
        /// Static and shared by every request that matches the registered prefix, so each access
        /// takes its lock.
        /// </summary>
        public static readonly List<Uri> Seen = new List<Uri>();

        public WebRequest Create(Uri uri)
        {
            lock (Seen)
                Seen.Add(uri);
            // CreateDefault picks the creator by scheme alone, so the request does not come back
            // through this recorder.
            return WebRequest.CreateDefault(uri);
        }
    }

    // One test for each purpose of the API beyond files: through Orion.Create (OrionMBL here), Orion, OrionLite and OrionCentralServer.
    public class WDOrionAPIPurposeTests : IClassFixture<OrionDeviceOnFixedPorts>
    {
        /// <summary>
        /// Owner credentials passed to the calls that take them; the password is empty.
        /// </summary>
        const string Owner = "admin", OwnerPassword = "";
        /// <summary>
        /// Port 80 is the default for http, so the address names no port.
        /// </summary>
        static readonly Uri Device = new Uri("http://127.0.0.1/");

        /// <summary>
        /// The fixture is taken only so that xUnit starts the device; the tests reach it by its
        /// fixed address.
        /// </summary>
        public WDOrionAPIPurposeTests(OrionDeviceOnFixedPorts device) { }

        /// <summary>
        /// Logs in as the script's own device user instead of going through Orion.Create.
        /// </summary>
        static Orion DeviceUser()
        {
            return Orion.CreateInstanceById("default", Device, OrionDevice.User, OrionDevice.AuthCode);
        }

        [Fact]
        public void ReadsAndChangesTheDeviceInformationAndSettings()
        {
            // Orion.Create, given only the address, returns the OrionMBL type for this device.
            using (Orion orion = Orion.Create("127.0.0.1"))
            {
                Assert.IsType<OrionMBL>(orion);
                SystemInformation info = orion.GetSystemInformation();
                // A client from OrionLiteFactory, with its own call timeout, must report the same
                // serial number.
                Assert.Equal(info.SerialNumber, new OrionLiteFactory { RestCallTimeout = 10000 }.Create("127.0.0.1").GetSystemInformation().SerialNumber);
                // GetDeviceID gives the Uuid that the system information reports.
                Assert.Equal(info.Uuid, orion.GetDeviceID(Device));
                // This overload takes the address as a string and no credentials.
                using (Orion byAddress = Orion.CreateInstanceById("default", "127.0.0.1"))
                    Assert.Equal(info.SerialNumber, byAddress.GetSystemInformation().SerialNumber);
                Assert.Equal("admin", orion.GetOwnerConfiguration().OwnerName);
                Assert.False(orion.GetInternetAccess()); // the tests' network namespace has no route out

                orion.RenameHostname(Owner, OwnerPassword, "nas2", "the NAS");
                // The new host name is read back as the description's MachineName.
                Assert.Equal("nas2", orion.GetDeviceDescription(Owner, OwnerPassword).MachineName);
                // A read-modify-write: the fields are strings, so "true" and "false" are compared
                // as text.
                DateTimeConfiguration time = orion.GetDateTimeConfiguration(Owner, OwnerPassword);
                Assert.Equal("true", time.NtpService);
                time.NtpService = "false";
                time.TimeZoneName = "UTC";
                orion.SetDateTimeConfiguration(time, Owner, OwnerPassword);
                Assert.Equal("false", orion.GetDateTimeConfiguration(Owner, OwnerPassword).NtpService);
                Assert.Contains(orion.GetTimeZones(Owner, OwnerPassword), z => z.Name == "UTC");

                orion.AcceptEULA(); // asks first: the 404 of a device whose licence is not accepted yet means "no"
                // A fresh client also sees the licence accepted, so the acceptance is kept by the
                // device and not by the first client.
                using (Orion other = Orion.Create("127.0.0.1"))
                    Assert.True(other.IsEULAAccepted());
                orion.SetRemoteAccess(true);
                Assert.True(orion.IsRemoteAccessEnabled());
                // ClearAlert reports success, and afterwards the update counts show one alert.
                Assert.True(orion.ClearAlert("1"));
                Assert.Equal(1, orion.GetUpdateCounts().AlertCount);
                // Shutdown comes last, since afterwards the device state reads "halt".
                orion.Shutdown(Owner, OwnerPassword);
                Assert.Equal("halt", orion.GetSystemState().Status);
            }
        }

        [Fact]
        public void MakesChangesAndDeletesDeviceUsers()
        {
            using (Orion orion = DeviceUser())
            {
                // GetDAC returns a 12-digit code together with the id and auth code of a new
                // device user.
                DeviceUserDAC dac = orion.GetDAC();
                Assert.Matches("^[0-9]{12}$", dac.Dac);
                // A client logged in as that new device user.
                using (Orion phone = Orion.CreateInstanceById("default", Device, dac.DeviceUserId, dac.DeviceUserAuth))
                {
                    Assert.Equal(dac.Dac, phone.GetDeviceUserInfo().DAC);
                    // The change is made by the new user and seen by the owner's client in the
                    // user list.
                    phone.SetDeviceUser(2, "phone", "photos");
                    Assert.Contains(orion.GetDeviceUserInfoList(), u => u.Name == "phone" && u.Application == "photos");
                    Assert.Contains(orion.GetDeviceUsers(), u => u.DeviceUserId == dac.DeviceUserId);
                    // A device user can delete itself; afterwards its credentials no longer log
                    // in.
                    phone.DeleteDeviceUser();
                    Assert.Throws<WebException>(() => phone.Login((TextWriter)null));
                }
            }
            using (Orion orion = Orion.Create("127.0.0.1"))
            {
                Assert.Equal(Orion.CreateRemoteUserAccountResult.NewAccountCreated, orion.CreateWD2goDeviceUser("friend@mail.example"));
                // A second creation for the same address reports the existing account instead of
                // failing.
                Assert.Equal(Orion.CreateRemoteUserAccountResult.AccountAlreadyExists, orion.CreateWD2goDeviceUser("friend@mail.example"));
            }
        }

        [Fact]
        public void CreatesAndRenamesLocalUsers()
        {
            using (Orion orion = Orion.Create("127.0.0.1"))
            {
                // Names with '#' go into the URL's path escaped.
                Assert.Equal(Orion.CreateOrRenameUserResult.Successful, orion.CreateUser("ann#1", "Ann"));
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists, orion.CreateUser("ann#1", "Ann"));
                Assert.Equal(Orion.CreateOrRenameUserResult.Successful, orion.UpdateUser("ann#1", "ann#2", "Anne"));
                // A rename onto an existing name is refused with the same result as a duplicate
                // creation.
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists, orion.UpdateUser("ann#2", "admin", "Anne"));
                Assert.Equal("Anne", orion.GetUserInfo("ann#2").FullName);
                // The old name ann#1 is gone; only the owner and the renamed user remain.
                Assert.Equal(new[] { "admin", "ann#2" }, orion.GetUsers().Select(u => u.UserName));
            }
        }

        [Fact]
        public void CreatesSharesGrantsAccessAndLinksThem()
        {
            using (Orion orion = Orion.Create("127.0.0.1"))
            {
                // The description and the access string are read back through GetShare and
                // GetShareAccess.
                orion.CreateShare("Media", "admin", false, "films", "RW");
                Share media = orion.GetShare("Media");
                Assert.Equal("films", media.Description);
                Assert.Equal("RW", media.ShareAccess.Access);
                Assert.Equal("admin", orion.GetShareAccess("Media").ShareAccess.UserName);
                Assert.Contains(orion.GetShareNames(), s => s.ShareName == "Media");
                Assert.Contains(orion.GetShares(), s => s.ShareName == "Public" && s.PublicAccess);

                // The link share's id comes back as 64 lowercase hexadecimal characters.
                Assert.Matches("^[0-9a-f]{64}$", orion.CreatePublicLinkShare("Album", "admin"));
                // CreateLinks sends the stream's JSON as is; an empty list is enough to succeed.
                orion.CreateLinks(new MemoryStream(Encoding.UTF8.GetBytes("{\"links\":[]}")));
                orion.DeleteShare("Media");
                orion.DeleteShare("Media"); // gone: the 404 is ignored
                Assert.Null(orion.GetShare("Media"));
            }
        }

        [Fact]
        public void ReadsAndStartsFirmwareUpdates()
        {
            using (Orion orion = Orion.Create("127.0.0.1"))
            {
                FirmwareUpdateInformation info = orion.GetCachedFirmwareUpdateInformation();
                // The cached information gives the current package's version string and whether an
                // update is available, both as text.
                Assert.Equal("1.02.03-104", info.CurrentFirmware.Package.Version);
                Assert.Equal("false", info.FirmwareUpdateAvailable.Available);
                Assert.True(orion.RetrieveFirmwareUpdateInformationFromUpdateServer());
                Assert.True(orion.StartFirmwareUpdate("http://127.0.0.1/firmware.deb"));
                Assert.Equal("downloading", orion.GetFirmwareUpdateProgress().Status);
                // The last argument is read back as the hour of AutoInstallHour.
                orion.SetAutoUpdateFirmware(true, Owner, OwnerPassword, "2", "4");
                FirmwareUpdateConfig config = orion.GetAutoUpdateFirmware();
                Assert.Equal("enable", config.AutoInstall);
                Assert.Equal(4ul, config.AutoInstallHour);
            }
        }

        [Fact]
        public void ReadsAndChangesTheRaidConfiguration()
        {
            using (Orion orion = Orion.Create("127.0.0.1"))
            {
                Assert.Equal("ready", orion.GetRaidConfiguration().Stage);
                // Setting mode 0 makes both drives report RAID mode "0" and the user status
                // "configuring".
                Assert.True(orion.SetRaidConfiguration(0));
                Assert.Equal(new[] { "0", "0" }, orion.GetRaidDrivesStatus().Drives.Select(d => d.RaidMode));
                Assert.Equal("configuring", orion.GetUserRaidStatus().Stage);
            }
        }

        [Fact]
        public void RegistersTheDeviceOnce()
        {
            using (Orion orion = Orion.Create("127.0.0.1"))
            {
                var form = new List<string> { "JP", "ja", "Hana", "Sato", "hana@mail.example", "no" };
                // The device starts unregistered; the same form is then sent twice.
                Assert.False(orion.IsDeviceRegistered());
                orion.RegisterDevice(form);
                Assert.True(orion.IsDeviceRegistered());
                orion.RegisterDevice(form); // "Device already registered" is no error
            }
        }

        [Fact]
        public void TheCentralServerActivatesAndListsDeviceUsers()
        {
            // RegisterPrefix is process-wide: every later request under this prefix is recorded
            // for the rest of the run.
            WebRequest.RegisterPrefix("https://127.0.0.1/api/", new UrlRecorder());
            string serial;
            DeviceUserDAC dac;
            using (Orion orion = DeviceUser())
            {
                serial = orion.GetSystemInformation().SerialNumber;
                dac = orion.GetDAC();
                // Creating the account on the device lets the central server list this device for
                // that account below.
                orion.CreateWD2goDeviceUser(OrionDeviceOnFixedPorts.Email);
            }
            using (var central = new OrionCentralServer())
            {
                // The relay file size limit is the one given to the script.
                Assert.Equal(OrionDeviceOnFixedPorts.FileSizeLimit, central.GetClientCommunication().Relay.FileSizeLimit);
                // Activating by the DAC yields the device user that GetDAC made.
                Assert.Equal(dac.DeviceUserId, central.ActivateDevice(dac.Dac).DeviceUserId);
                // The device user's credentials and the account both lead to the same serial
                // number.
                Assert.Equal(serial, central.DeviceUser(dac.DeviceUserId, dac.DeviceUserAuth).Device.SerialNo);
                Assert.Equal(serial, central.GetWD2goDeviceUsers(OrionDeviceOnFixedPorts.Email, OrionDeviceOnFixedPorts.Password).Single().Device.SerialNumber);
                central.AuthenticateWD2goAccount(OrionDeviceOnFixedPorts.Email, OrionDeviceOnFixedPorts.Password);
                // A wrong account password fails with a WebException.
                Assert.Throws<WebException>(() => central.AuthenticateWD2goAccount(OrionDeviceOnFixedPorts.Email, "wrong"));
            }
            // The password travels in the requests' bodies, never in their addresses.
            Assert.Contains(UrlRecorder.Seen, u => u.AbsolutePath.EndsWith("/user_auth"));
            Assert.DoesNotContain(UrlRecorder.Seen, u => u.Query.Contains(OrionDeviceOnFixedPorts.Password));
            // A server reached by its name has its certificate checked: the stand-in's self-signed one is refused.
            using (var byName = new OrionCentralServer("localhost"))
                Assert.Equal(WebExceptionStatus.TrustFailure, Assert.Throws<WebException>(() => byName.GetClientCommunication()).Status);
            // A helper made with the defaults checks certificates: the stand-in's self-signed one is refused.
            var strict = new WDHttpHelper.HttpHelper();
            // Built with no settings, the helper refuses the self-signed certificate too.
            Assert.Equal(WebExceptionStatus.TrustFailure, Assert.Throws<WebException>(() => strict.GetResponseString(strict.GetRequest(new Uri("https://localhost/"), ""))).Status);
        }
    }
}

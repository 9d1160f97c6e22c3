/*
 * Checks SSDP discovery against the SsdpDevice program, and what the device models and the plug-in
 * manager make of the device found. Refresh starts that program, points UPnP's search at the UDP
 * port it prints and records the raised events. One such run is cached in Discovered, and Found
 * hands its device to the model and plug-in tests. Remote-account models come from User, and
 * MonitorBroadcast is fed NOTIFY datagrams the test sends itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using ObsaVio.DeviceDiscoveryModel;
using ObsaVio.DevicePlugin;
using TalbeDex;
using WDOrionAPI.Serializable;
using Xunit;

namespace Tests
{
    // SSDP discovery (TalbeDex) against the stand-in device, the device models and the plug-in lookup (ObsaVio.DeviceDiscoveryModel)
    // with the factories of tests/TestDevices in tests/bin/Devices.
    public class DeviceDiscoveryTests
    {
        const string BasicDevice = "urn:schemas-upnp-org:device:Basic:1";

        // The events of one Refresh against the stand-in device, in order: each Device added, then "finished".
        static List<object> Refresh(UPnP upnp)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Run.RepoRoot, "stubs", "SsdpDevice", "bin", "SsdpDevice.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process device = Process.Start(psi))
            {
                try
                {
                    // By the time the port is printed the program's HTTP listener and UDP socket
                    // are bound, so a search sent now is queued even before its answering thread
                    // runs.
                    upnp.SearchEndPoint = new IPEndPoint(IPAddress.Loopback, int.Parse(device.StandardOutput.ReadLine()));
                    var events = new List<object>();
                    // Both handlers lock the list in case UPnP raises them from other threads; the
                    // list is checked once Refresh returns, so only events raised by then are sure
                    // to be seen.
                    upnp.DeviceAdded += d => { lock (events) events.Add(d); };
                    upnp.DiscoveryFinished += () => { lock (events) events.Add("finished"); };
                    upnp.Refresh();
                    return events;
                }
                finally
                {
                    // Closing standard input ends the program's ReadToEnd and so the program; the
                    // wait is capped at 10 s.
                    device.StandardInput.Close();
                    device.WaitForExit(10000);
                }
            }
        }

        /// <summary>
        /// Lazy runs one Refresh, thread-safely, on first use, and every test here that reads
        /// Discovered or Found shares its result.
        /// </summary>
        static readonly Lazy<List<object>> Discovered = new Lazy<List<object>>(() => Refresh(new UPnP()));

        /// <summary>
        /// Throws InvalidCastException if the first event was not a Device.
        /// </summary>
        static Device Found { get { return (Device)Discovered.Value[0]; } }

        static WD2GoDeviceUser User(string typeName, string serial)
        {
            return new WD2GoDeviceUser
            {
                DeviceUserId = "41",
                DeviceUserAuthCode = "a1b2",
                Device = new WD2GoDevice { FriendlyName = "home", UserSubDomain = "u7", ServerDomain = "remote.test", HttpsPort = 8443, LocalIp = "127.0.0.1", TypeName = typeName, SerialNumber = serial },
            };
        }

        [Fact]
        public void RefreshRaisesDeviceAddedFromTheDescriptionDocumentThenDiscoveryFinished()
        {
            List<object> events = Discovered.Value;

            Assert.Equal(2, events.Count);
            Assert.Equal("finished", events[1]);
            Device device = Assert.IsType<Device>(events[0]);
            Assert.Equal(new[] { BasicDevice, "127.0.0.1", "Home Storage", "Northwind Storage", "Network storage with two drive bays", "NS Cloud 2", "NSC2",
                "NS0123456789", "uuid:5f6a7b80-1dd2-11b2-8000-0011223344aa", "0011223344AA", "/web/index.html" },
                new[] { device.Type, device.IP, device.FriendlyName, device.Manufacturer, device.ModelDescription, device.ModelName, device.ModelNumber,
                device.SerialNumber, device.UDN, device.MacAddress, device.PresentationURLOrganic });
            // The relative presentation URL is resolved against the HTTP port the program picked,
            // which changes from run to run, hence the pattern.
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/web/index\.html$", device.PresentationURL);
        }

        [Fact]
        public void RefreshRaisesNoDeviceAddedForAnExcludedDeviceType()
        {
            // The type is upper-cased yet still suppresses the device, so the exclusion ignores
            // case; DiscoveryFinished is raised all the same.
            var upnp = new UPnP { ExcludedDeviceTypes = new List<string> { BasicDevice.ToUpper() } };

            Assert.Equal(new object[] { "finished" }, Refresh(upnp));
        }

        [Fact]
        public void MonitorBroadcastRaisesDeviceAddedForAnAliveAndDeviceRemovedForAByeBye()
        {
            // MonitorBroadcast joins the SSDP group on every non-loopback interface: only where none is up.
            Assert.All(NetworkInterface.GetAllNetworkInterfaces(), nic => Assert.True(nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.OperationalStatus != OperationalStatus.Up, "run inside a network namespace with only loopback up"));
            var upnp = new UPnP();
            var removed = new BlockingCollection<object>();
            upnp.DeviceRemoved += d => removed.Add(d);
            upnp.DeviceMacAddressRemoved += mac => removed.Add(mac);
            var added = new BlockingCollection<Device>();
            upnp.DeviceAdded += d => added.Add(d);
            upnp.MonitorBroadcast();

            // An alive whose LOCATION follows NT and NTS: the device is read from its description there.
            var http = new HttpListener();
            // The alive's LOCATION points here; the listener answers a single request with
            // description.xml, whatever path is asked for.
            int port = Run.FreePort();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            http.BeginGetContext(r =>
            {
                HttpListenerContext context = http.EndGetContext(r);
                byte[] description = File.ReadAllBytes(Path.Combine(Run.RepoRoot, "stubs", "SsdpDevice", "description.xml"));
                context.Response.OutputStream.Write(description, 0, description.Length);
                context.Response.Close();
            }, null);
            byte[] alive = Encoding.ASCII.GetBytes("NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nNT: upnp:rootdevice\r\nNTS: ssdp:alive\r\n" +
                "LOCATION: http://127.0.0.1:" + port + "/description.xml\r\nUSN: uuid:5f6a7b80-1dd2-11b2-8000-0011223344aa::upnp:rootdevice\r\n\r\n");
            using (var udp = new UdpClient())
                udp.Send(alive, alive.Length, "127.0.0.1", 1900);
            Assert.True(added.TryTake(out Device found, 10000));
            Assert.Equal("uuid:5f6a7b80-1dd2-11b2-8000-0011223344aa", found.UDN);
            // The description is no longer served, and the byebye carries no LOCATION, so removal
            // relies on what the monitor kept from the alive.
            http.Stop();

            byte[] byebye = Encoding.ASCII.GetBytes("NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nNT: upnp:rootdevice\r\nNTS: ssdp:byebye\r\n" +
                "USN: uuid:5f6a7b80-1dd2-11b2-8000-0011223344aa::upnp:rootdevice\r\n\r\n");
            using (var udp = new UdpClient())
                udp.Send(byebye, byebye.Length, "127.0.0.1", 1900);

            // Both removal events share one collection, so DeviceRemoved must come before
            // DeviceMacAddressRemoved for these takes to pass.
            Assert.True(removed.TryTake(out object device, 10000));
            Assert.Equal("uuid:5f6a7b80-1dd2-11b2-8000-0011223344aa", ((Device)device).UDN);
            Assert.True(removed.TryTake(out object macAddress, 10000));
            Assert.Equal("0011223344AA", macAddress);
        }

        [Fact]
        public void StorageAndPlayerModelsFromAFoundDeviceCarryItsIdentityUrlAndNames()
        {
            // Both model kinds take the same identity from one Device; they differ in URL scheme
            // and in PresentationURL, absolute for storage and relative for the player.
            var nas = new NASDeviceModel(Found);
            var player = new WDTVDeviceModel(Found);

            foreach (IDeviceModel model in new IDeviceModel[] { nas, player })
                Assert.Equal(new[] { "NS0123456789", "NS0123456789", "1058", BasicDevice, "NS Cloud 2", "Home Storage" },
                    new[] { model.DeviceUniqueID, model.SerialNumber, model.VendorID, model.ProductID, model.DeviceName, model.FriendlyName });
            Assert.Equal(new[] { "0011223344AA", Found.UDN }, new[] { nas.MacAddress, nas.UDN });
            Assert.Equal(new[] { "0011223344AA", Found.UDN }, new[] { player.MacAddress, player.UDN });
            Assert.Equal(new Uri("https://127.0.0.1/"), nas.URL);
            Assert.Equal(Found.PresentationURL, nas.PresentationURL);
            Assert.Equal(new Uri("http://127.0.0.1/"), player.URL);
            Assert.Equal("/web/index.html", player.PresentationURL);
        }

        [Fact]
        public void StorageModelFromARemoteAccountCarriesItsIdentityUrlAndToken()
        {
            var nas = new NASDeviceModel(User("nsc2", "NS0123456789"));

            Assert.Equal(new Uri("https://home.u7.remote.test:8443"), nas.URL);
            Assert.Equal(new[] { "NS0123456789", "127.0.0.1", "nsc2", "nsc2", "home", "41", "a1b2" },
                new[] { nas.DeviceUniqueID, nas.IP, nas.DeviceName, nas.ProductID, nas.FriendlyName, nas.WD2goTokenID, nas.WD2goTokenAuthCode });
        }

        [Fact]
        public void ModelsOrderAndCompareByDeviceUniqueID()
        {
            IDeviceModel found = new NASDeviceModel(Found), remote = new NASDeviceModel(User("nsc2", "NS0123456789")),
                player = new WDTVDeviceModel(Found), other = new NASDeviceModel(User("nsc2", "AB0000000001"));

            // Equality and ordering follow DeviceUniqueID alone, across model kinds and sources:
            // AB0000000001 sorts before NS0123456789, and the set keeps two entries, so equal IDs
            // give equal hash codes.
            Assert.True(found.Equals(remote));
            Assert.True(player.Equals(found));
            Assert.False(found.Equals(other));
            Assert.Equal(0, player.CompareTo(remote));
            Assert.Equal(new[] { other, found }, new[] { found, other }.OrderBy(m => m));
            Assert.Equal(2, new HashSet<IDeviceModel> { found, remote, player, other }.Count);
        }

        [Fact]
        public void PluginManagerPicksADriveFactoryByVendorAndProductID()
        {
            var model = new NASDeviceModel(User("nsc2", "NS0123456789"));

            // Vendor 1058 with product 0820 matches a drive factory; 0821 matches none, and the
            // out value is then null.
            Assert.True(PluginManager.TryCreateDasDeviceViewModel(model, "1058", "0820", out IDeviceViewModel viewModel));
            Assert.Equal("drive", viewModel.DeviceName);
            Assert.Same(model, viewModel.DeviceModel);
            Assert.False(PluginManager.TryCreateDasDeviceViewModel(model, "1058", "0821", out viewModel));
            Assert.Null(viewModel);
        }

        [Fact]
        public void PluginManagerPicksAStorageFactoryByUdnOrOrionModelNumberAndNamesTheModel()
        {
            var found = new NASDeviceModel(Found);
            var remote = new NASDeviceModel(User("nsc2", "NS0123456789"));

            // found carries a UDN from its description, while remote has only the type name nsc2;
            // both reach the storage factory, which sets ModelName to NSCloud2.
            Assert.True(PluginManager.TryCreateNasDeviceViewModel(found, found.VendorID, found.ProductID, out IDeviceViewModel viewModel));
            Assert.Equal("storage", viewModel.DeviceName);
            Assert.Equal("NSCloud2", found.ModelName);
            Assert.True(PluginManager.TryCreateNasDeviceViewModel(remote, remote.VendorID, remote.ProductID, out viewModel));
            Assert.Same(remote, viewModel.DeviceModel);
            Assert.Equal("NSCloud2", remote.ModelName);
            // The call replaced remote's ProductID, nsc2 before, with the device type.
            Assert.Equal(BasicDevice, remote.ProductID);
            // nsc4, a type name no factory takes, gives false.
            Assert.False(PluginManager.TryCreateNasDeviceViewModel(new NASDeviceModel(User("nsc4", "X1")), "1058", "nsc4", out viewModel));
        }

        [Fact]
        public void PluginManagerPicksAPlayerFactoryByModelName()
        {
            var player = new WDTVDeviceModel(Found);

            Assert.True(PluginManager.TryCreateWDTVDeviceViewModel(player, out IDeviceViewModel viewModel));
            Assert.Equal("player", viewModel.DeviceName);
            Assert.Same(player, viewModel.DeviceModel);
            // A storage model built from a remote account gets no player view model.
            Assert.False(PluginManager.TryCreateWDTVDeviceViewModel(new NASDeviceModel(User("nsc2", "X1")), out viewModel));
        }
    }
}

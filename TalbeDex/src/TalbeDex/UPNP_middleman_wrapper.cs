using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

using System.Threading;
using System.IO;

using UPNPLib;

using System.Net.Cache;

using System.Collections;

namespace TalbeDex
{
/// <summary>
/// Finds devices by an M-SEARCH over UDP, then by the Windows COM finder. MonitorBroadcast adds
/// passive listening for announcements.
/// </summary>
public class UPnP
{
/// <summary>
/// Event: Fired when a device is found, will include all the details
/// </summary>
public delegate void DeviceAddedDelegate(Device device);

public event DeviceAddedDelegate DeviceAdded
{ 
    add
    {
        DeviceAddedDelegate Event;
        DeviceAddedDelegate CompareValue;

        // Delegates are immutable, so Combine builds a new one. The loop retries until no other
        // thread replaced the field between the read and the swap.
        do {
            Event = this._DeviceAddedHandler;
            DeviceAddedDelegate NewValue = (DeviceAddedDelegate)Delegate.Combine(Event, value);
            CompareValue = Interlocked.CompareExchange<DeviceAddedDelegate>(ref this._DeviceAddedHandler, NewValue, Event);
        } while( CompareValue != Event );
    }

    remove
    {
        DeviceAddedDelegate Event;
        DeviceAddedDelegate CompareValue;

        do {
            Event = this._DeviceAddedHandler;
            // Remove returns null after the last handler, which sets the field back to null.
            DeviceAddedDelegate NewValue = (DeviceAddedDelegate) Delegate.Remove(Event, value);                        
            CompareValue = Interlocked.CompareExchange<DeviceAddedDelegate>(ref this._DeviceAddedHandler, NewValue, Event);
        } while( CompareValue != Event );
    }
}

/// <summary>
/// Event: Fired when a device is removed
/// </summary>
/// 
public delegate void DeviceRemovedDelegate(Device device);

/// <summary>
/// This uses the same compare-and-swap pattern as DeviceAdded.
/// </summary>
public event DeviceRemovedDelegate DeviceRemoved
{
    add
    {
        DeviceRemovedDelegate Event;
        DeviceRemovedDelegate CompareValue;

        do
        {
            Event = this._DeviceRemovedHandler;
            DeviceRemovedDelegate NewValue = (DeviceRemovedDelegate)Delegate.Combine(Event, value);
            CompareValue = Interlocked.CompareExchange<DeviceRemovedDelegate>(ref this._DeviceRemovedHandler, NewValue, Event);
        } while (CompareValue != Event);
    }

    remove
    {
        DeviceRemovedDelegate Event;
        DeviceRemovedDelegate CompareValue;

        do
        {
            Event = this._DeviceRemovedHandler;
            DeviceRemovedDelegate NewValue = (DeviceRemovedDelegate)Delegate.Remove(Event, value);
            CompareValue = Interlocked.CompareExchange<DeviceRemovedDelegate>(ref this._DeviceRemovedHandler, NewValue, Event);
        } while (CompareValue != Event);
    }
}

/// <summary>
/// Event: Fired when a device mac address is removed (reported only for devices that provide mac address)
/// </summary>
/// 
    public delegate void DeviceMacAddressRemovedDelegate(string macAddress);

    public event DeviceMacAddressRemovedDelegate DeviceMacAddressRemoved
    {
        add
        {
            DeviceMacAddressRemovedDelegate Event;
            DeviceMacAddressRemovedDelegate CompareValue;

            do
            {
                Event = this._DeviceMacAddressRemovedHandler;
                DeviceMacAddressRemovedDelegate NewValue = (DeviceMacAddressRemovedDelegate)Delegate.Combine(Event, value);
                CompareValue = Interlocked.CompareExchange<DeviceMacAddressRemovedDelegate>(ref this._DeviceMacAddressRemovedHandler, NewValue, Event);
            } while (CompareValue != Event);
        }

        remove
        {
            DeviceMacAddressRemovedDelegate Event;
            DeviceMacAddressRemovedDelegate CompareValue;

            do
            {
                Event = this._DeviceMacAddressRemovedHandler;
                DeviceMacAddressRemovedDelegate NewValue = (DeviceMacAddressRemovedDelegate)Delegate.Remove(Event, value);
                CompareValue = Interlocked.CompareExchange<DeviceMacAddressRemovedDelegate>(ref this._DeviceMacAddressRemovedHandler, NewValue, Event);
            } while (CompareValue != Event);
        }
    }

    /// <summary>
    /// Event: Fired when the discovery process is finished, note, this is a background process
    /// </summary>
    /// 
    public delegate void DiscoveryFinishedDelegate();

public event DiscoveryFinishedDelegate DiscoveryFinished
{
    add
    {
        DiscoveryFinishedDelegate Event;
        DiscoveryFinishedDelegate CompareValue;

        do
        {
            Event = this._DiscoveryFinishedHandler;
            DiscoveryFinishedDelegate NewValue = (DiscoveryFinishedDelegate)Delegate.Combine(Event, value);
            CompareValue = Interlocked.CompareExchange<DiscoveryFinishedDelegate>(ref this._DiscoveryFinishedHandler, NewValue, Event);
        } while (CompareValue != Event);
    }

    remove
    {
        DiscoveryFinishedDelegate Event;
        DiscoveryFinishedDelegate CompareValue;

        do
        {
            Event = this._DiscoveryFinishedHandler;
            DiscoveryFinishedDelegate NewValue = (DiscoveryFinishedDelegate)Delegate.Remove(Event, value);
            CompareValue = Interlocked.CompareExchange<DiscoveryFinishedDelegate>(ref this._DiscoveryFinishedHandler, NewValue, Event);
        } while (CompareValue != Event);
    }
}



    /// <summary>
    /// Resets the device type discovery set to the array of device types given
    /// </summary>
    public string[] DiscoverDeviceTypes
    {
        set
        {
            // The whole list is replaced; an empty array means every type is included. A null
            // value throws in ToList.
            IncludeDeviceTypes = value.ToList();
        }

        get
        {
            // The getter returns a copy, and a null list reads as an empty array.
            return IncludeDeviceTypes == null ? new string[0] : IncludeDeviceTypes.ToArray();
        }
    }

    /// <summary>
    /// Refreshes the list of devices (blocking operation)
    /// </summary>
    public void Refresh(bool doMSearch = true, bool doNormalUPnP = true)
    {
        // Clearing the flag first keeps a Stop from an earlier run from cancelling this one. A
        // Stop during this run skips the later phases and the DiscoveryFinished event.
        IsCancelRequestPending = false;
        
        // Duplicates are filtered only within one Refresh.
        _WorkingSet.Clear();

        // Do the M-SEARCH Discovery
        if (doMSearch && !IsCancelRequestPending)
        {
            DoMSearchDiscovery();
        }

        // Do the Normal UPnP Discovery
        if (doNormalUPnP && !IsCancelRequestPending)
        {
            DoNormalUPnP();
        }

        // fire event
        OnDiscoveryFinished();
    }

    public void Stop()
    {
        // This only sets a flag that running work checks between steps. Every event is suppressed
        // until the next Refresh.
        IsCancelRequestPending = true;
    }



    /// <summary>
    /// Allow discovery of duplicate devices, device type or IP address
    /// </summary>
    public bool AllowDuplicates
    {
        get;
        set;
    }

    /// <summary>
    /// Where the M-SEARCH is sent (the broadcast address, SSDP port 1900, unless set)
    /// </summary>
    public IPEndPoint SearchEndPoint { get; set; }

    /// <summary>
    /// Is device type included?
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private bool IsIncludedDevice(string type)
    {
        // A null or empty include list includes every type.
        if (IncludeDeviceTypes == null || IncludeDeviceTypes.Count == 0)
        {
            return true;
        }
        return IncludeDeviceTypes.Contains(type, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Is device type excluded?
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private bool IsExcludedDevice(string type)
    {
        // only bother if the exclusion list has entries
        if (ExcludedDeviceTypes != null && ExcludedDeviceTypes.Count > 0)
        {
            return ExcludedDeviceTypes.Contains(type, StringComparer.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Is device type both included and not excluded?
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private bool IsMatchingDevice(string type)
    {
        // Exclusion wins over inclusion.
        return IsIncludedDevice(type) && !IsExcludedDevice(type);
    }

    /// <summary>
    /// Collections for Included and Excluded Device Types (overrides standard device type flags)
    /// Note, for M-SEARCH (SSDP) the syntax is urn:schemas-upnp-org:device:[type]:[version] for example:
    /// 
    ///  "urn:schemas-upnp-org:device:Basic:1"
    ///  "urn:schemas-upnp-org:device:MediaServer:1"
    ///  "urn:schemas-upnp-org:device:MediaRenderer:1"
    ///  "urn:schemas-upnp-org:device:printer:1"
    ///  "urn:schemas-upnp-org:device:InternetGatewayDevice:"
    ///  "urn:schemas-upnp-org:device:igd:"
    ///  
    /// For normal UPnP FindByType the syntax is upnp:rootdevice
    /// </summary>
    public List<string> IncludeDeviceTypes;
    public List<string> ExcludedDeviceTypes;


    /// <summary>
    /// Add discovered IP address/device type to working set
    /// </summary>
    /// <param name="address"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    private bool AddToWorkingSet(string address, string type)
    {
        // check the duplicates flag first (if this returns true the device should never be filtered)
        if ( AllowDuplicates )
        {
            // False means "not seen", so every response is handled and nothing is recorded.
            return false;
        }
        string item = MakeWorkingSetKey(address, type);
        // The call with a comparer is Enumerable.Contains, a case-insensitive scan. The
        // binary-search Contains below is not used here.
        bool ItemExists = (_WorkingSet != null && _WorkingSet.Count > 0 && _WorkingSet.Contains(item, StringComparer.OrdinalIgnoreCase));
        if (!ItemExists)
        {
            _WorkingSet.InsertSorted(item);
        }
        // True means the key was already present, and callers skip the device.
        return ItemExists;
    }

    /// <summary>
    /// Make working set item for storage
    /// </summary>
    /// <param name="address"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    private string MakeWorkingSetKey(string address, string type)
    {
        return address + "," + type;
    }

    /// <summary>
    /// Working set of IP address/device type for comparison
    /// </summary>
    SortedList<string> _WorkingSet = new SortedList<string>();


    UPnPDeviceFinder _FallbackFinder;


    /// <summary>
    /// All receives armed by MonitorBroadcast share this buffer; only one is pending at a time.
    /// </summary>
    byte[] MainBuffer = new byte[4096];


    /// <summary>
    /// End point for Async UDP callback
    /// </summary>
    private EndPoint RemoteEndPoint;


    // Used Only For M-Search Response
    private Action<UPnP, string> IdentifyDeviceTask = 
        
        (UPnP upnp, string address) =>
    {
        try
        {
            // Create the http web request for the description document
            Uri uri = new Uri(address);
            // "as" yields null for a non-HTTP scheme; the call then throws, and the catch below
            // drops the device.
            HttpWebRequest hwr = WebRequest.Create(uri) as HttpWebRequest;

            // Carry out HTTP get request to retrieve the device description xml document
            using (WebResponse wr = hwr.GetResponse())
            {
                using (Stream stream = wr.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        XmlDocument doc = new XmlDocument();
                        // With no resolver, loading never fetches DTDs or entities that the
                        // document names.
                        doc.XmlResolver = null;

                        doc.Load(sr);

                        // A document whose root has no <device> child raises no event.
                        XmlElement devicenode = doc.DocumentElement["device"];
                        if (devicenode != null)
                        {
                            Device device = new Device(
                                doc.DocumentElement["device"],
                                doc.CreateNavigator(),
                                address);

                            upnp.OnDeviceAdded(device);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in the fetch or the parse drops the device with no event.
            ex.ToString();
        }
    };


    // Private members

    // Used for both M-Search and list populating (FindByType)
    private DeviceAddedDelegate _DeviceAddedHandler;
    /// <summary>
    /// The NTS header values that tell an announcement from a departure.
    /// </summary>
    private const string SsdpAliveNts = "ssdp:alive";
    private const string SsdpByeByeNts = "ssdp:byebye";


    // Multicast Search
    private const string discovery_request =
        "M-SEARCH * HTTP/1.1\r\n" +
        "HOST: 239.255.255.250:1900\r\n" +
        "MAN: \"ssdp:discover\"\r\n" +
        "ST: ssdp:all\r\n" +
        "MX: 3\r\n" +
        "\r\n";



    /// <summary>
    /// Multicast listener address time to live
    /// </summary>
    private const ushort SocketTtl = 4;


    /// <summary>
    /// Current request canceled flag..
    /// </summary>
    bool IsCancelRequestPending;
    bool IsMonitoringBroadcast;
    private DeviceRemovedDelegate _DeviceRemovedHandler;
    private DeviceMacAddressRemovedDelegate _DeviceMacAddressRemovedHandler;
    private DiscoveryFinishedDelegate _DiscoveryFinishedHandler;


    void OnDeviceAdded(Device device)
    {
        // Events are suppressed while a cancel is pending, including those from background fetches
        // still finishing after Stop.
        if (!IsCancelRequestPending)
        {
            if (_DeviceAddedHandler != null)
            {
                _DeviceAddedHandler(device);
            }
        }
    }

    /// <summary>
    /// Invokes event Device Removed Handler
    /// </summary>
    /// <param name="device"></param>
    void OnDeviceRemoved(Device device)
    {
        if (!IsCancelRequestPending)
        {
            if (_DeviceRemovedHandler != null)
            {
                _DeviceRemovedHandler(device);
            }
        }
    }

    void OnDeviceMacAddressRemoved(string macAddress)
    {
        if (!IsCancelRequestPending)
        {
            if (_DeviceMacAddressRemovedHandler != null)
            {
                _DeviceMacAddressRemovedHandler(macAddress);
            }
        }
    }

    /// <summary>
    /// Internal flush event fire method
    /// </summary>
    void OnDiscoveryFinished()
    {
        if (!IsCancelRequestPending)
        {
            if (_DiscoveryFinishedHandler != null)
            {
                _DiscoveryFinishedHandler();
            }
        }
    }

    /// <summary>
    /// Handle incoming M-SEARCH Async Response
    /// </summary>
    /// <param name="result"></param>
    private void HandleReceive(IAsyncResult result)
    {
        try
        {
            // The state is an object[] whose first element is the socket; it is passed on to each
            // new receive.
            object[] state = result.AsyncState as object[];
            Socket socket = state[0] as Socket;

            try
            {
                int size = socket.EndReceiveFrom(result, ref RemoteEndPoint);
                string response = Encoding.ASCII.GetString(MainBuffer, 0, size);

                // Skips M-SEARCH requests from other control points on the group, so only
                // announcements and replies are parsed.
                if (!response.ToLower().StartsWith("m-search *"))
                {
                    // Splitting on both CR and LF, with empty entries removed, gives one entry per
                    // header line for CRLF or bare LF.
                    string[] header = response.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    string address = String.Empty;
                    string nt = String.Empty;
                    Device device = null;
                    bool IsAlive = true;
                    bool IsMatch = false;
                    for (int i = 0; i < header.Count(); ++i)
                    {
                        string line = header[i];

                        // device type...
                        if (line.ToLower().StartsWith("nt:"))
                        {
                            nt = line.Substring(3).Trim();
                            if (IsMatchingDevice(nt))
                            {
                                // Stops at the first NTS line that yields a device. An NTS that is
                                // neither alive nor byebye leaves IsMatch false, and nothing is
                                // reported.
                                for (int j = 0; !IsMatch && j < header.Count(); ++j)
                                {
                                    string innerLine = header[j];

                                    // device type...
                                    if (innerLine.ToLower().StartsWith("nts:"))
                                    {
                                        if (innerLine.ToLower().Contains(SsdpAliveNts))
                                        {
                                            device = ParseDevice(response);
                                            if (device != null)
                                            {
                                                IsAlive = true;
                                                IsMatch = true;
                                            }
                                        }
                                        if (innerLine.ToLower().Contains(SsdpByeByeNts))
                                        {
                                            device = ParseDevice(response);
                                            if (device != null)
                                            {
                                                IsAlive = false;
                                                IsMatch = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // discovery URL...
                        if (line.ToLower().StartsWith("location:"))
                        {
                            // Drops "location:"; if there are several, the last LOCATION wins.
                            address = line.Substring(9).Trim();
                        }
                    }

                    if (IsMatch)
                    {
                        if (device != null)
                        {
                            if (IsAlive)
                            {
                                // An alive announcement without LOCATION is dropped, since its
                                // description cannot be fetched. This path skips the working set,
                                // so each repeated announcement raises DeviceAdded again.
                                if (address != String.Empty)
                                {
                                    // identify device and add it to the list...
                                    Task.Factory.StartNew(
                                        () =>
                                        {
                                            IdentifyDeviceTask(this, address);
                                        }
                                        , TaskCreationOptions.PreferFairness
                                        );
                                }
                            }
                            else
                            {
                                // A departure is reported from the USN-only device; no description
                                // is fetched.
                                OnDeviceRemoved(device);
                                if (!String.IsNullOrEmpty(device.MacAddress))
                                {
                                    OnDeviceMacAddressRemoved(device.MacAddress);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // The receive is re-armed even after a parse error, keeping the listener running.
                // If the socket itself fails, this throws too, the outer catch takes it, and
                // listening ends.
                socket.BeginReceiveFrom(MainBuffer, 0, MainBuffer.Length, SocketFlags.None, ref RemoteEndPoint,
                    new AsyncCallback(HandleReceive), state);
            }
        }
        catch ( Exception ex )
        {
            ex.ToString();
        }
    }

    public void MonitorBroadcast()
    {
        // A second call returns at once, so there is one listener per instance.
        if (IsMonitoringBroadcast)
        {
            return;
        }
        IsMonitoringBroadcast = true;

        // set up the basic port 1900 socket..
        Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        // configure socket SO_REUSEADDRESS option...
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

        // Joins the SSDP group on the first IPv4 address of each non-loopback interface. The break
        // after a success means each interface joins once, and a failed address moves on to the
        // next.
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            {
                try
                {
                    if (nic.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        IPInterfaceProperties properties = nic.GetIPProperties();
                        foreach (UnicastIPAddressInformation info in properties.UnicastAddresses)
                        {
                            // Answer only to IP v4 Addresses
                            if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // Associate Multicast Group...  and Break!  Right away
                                try
                                {
                                    socket.SetSocketOption(
                                    SocketOptionLevel.IP,
                                    SocketOptionName.AddMembership,
                                    new MulticastOption(IPAddress.Parse("239.255.255.250"), info.Address)
                                    );
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    ex.ToString();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.ToString();
                }
            }
        }

        IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 1900);
        // ReuseAddress, set before this Bind, lets the socket share port 1900 with other SSDP
        // listeners on the host.
        socket.Bind(endpoint);

        // Any address. Each receive overwrites it with the sender.
        RemoteEndPoint = new IPEndPoint(0, 1900);
        
        
        // Returns at once; HandleReceive arms every later receive.
        socket.BeginReceiveFrom(MainBuffer, 0, MainBuffer.Length, SocketFlags.None, ref RemoteEndPoint,
            new AsyncCallback(HandleReceive), new object[] { socket });
    }

    /// <summary>
    /// Carry out Multicast UDP M-SEARCH Device Probe, identify the unique end point addresses of responses in the background
    /// </summary>
    private void DoMSearchDiscovery()
    {
        List<Task> DeviceBackgroundTaskSet = new List<Task>();

        // Receive timeout multicast answer (should take sub second)
        const int time_out = 1500;


            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Without the Broadcast option, sending to the default broadcast
                    // SearchEndPoint fails.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // The TTL matters only when SearchEndPoint is a multicast address.
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, SocketTtl);
                    // Each Receive waits at most 1500 ms. A timeout throws a SocketException,
                    // which leaves bytesReceived at 0 and ends the loop.
                    socket.ReceiveTimeout = time_out;

                    byte[] requestbytes = Encoding.ASCII.GetBytes(discovery_request);
                    IPEndPoint RemoteIpEndPoint = SearchEndPoint;
                    
                    // while using random local port to bind
                    byte[] RecvBuffer = new byte[4096];

                    // Send up to three times, in case they don't make it
                    socket.SendTo(requestbytes, RemoteIpEndPoint);
                    // A device may answer each of the three sends; the working set drops the
                    // repeats unless AllowDuplicates is set.
                    socket.SendTo(requestbytes, RemoteIpEndPoint);
                    socket.SendTo(requestbytes, RemoteIpEndPoint);
                    int bytesReceived = 0;

                    // Note: The reason to use Receive and not SendReceive Over and over is:
                    /*
                     The problem with using SendReceive inside of 
                     a loop is that each time you call SendReceive you send 
                     another UDP packet out to every device on the subnet.  
                     Each device then responds to each request with a UDP response packet, and you will never be able to catch up with these extra requests.
                     */
                    do
                    {
                        // Reset so that any exception ends the loop.
                        bytesReceived = 0;

                        string address = String.Empty;
                        string type = String.Empty;
                        bool ReceivedProperMatch = false;

                        try
                        {
                            bytesReceived = socket.Receive(RecvBuffer);
                            string response = Encoding.ASCII.GetString(RecvBuffer, 0, bytesReceived);
                            string[] header = response.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                            foreach (string line in header)
                            {
                                // discovery URL...
                                if (line.ToLower().StartsWith("location:"))
                                {
                                    try
                                    {
                                        address = line.Substring(9).Trim();
                                    }
                                    catch
                                    {
                                    }
                                }
                                // service URI...
                                if (line.ToLower().StartsWith("st:"))
                                {
                                    // A non-matching ST breaks the scan, so a LOCATION after it is
                                    // ignored. A LOCATION before it is kept but starts no fetch,
                                    // because ReceivedProperMatch stays false.
                                    type = line.Substring(3).Trim();
                                    {
                                        if (!IsMatchingDevice(type))
                                        {
                                            break;
                                        }
                                        ReceivedProperMatch = true;
                                    }
                                }
                            }
                        }
                        catch (WebException)
                        {
                        }
                        catch (System.Net.Sockets.SocketException)
                        {
                            // Socket Timeout Expires..  and..
                            // (10060): A connection attempt failed
                            // because the connected party did not
                            // properly respond after a period of time,
                            // or established connection failed because
                            // connected host has failed to respond
                        }
                        catch ( Exception ex )
                        {
                            ex.ToString();
                        }
                        finally
                        {
                            // A fetch starts only when a response had both a LOCATION and a
                            // matching ST.
                            if (address != String.Empty)
                            {
                                if (ReceivedProperMatch)
                                {
                                    if (!AddToWorkingSet(address, type))
                                    {
                                        // identify device and add it to the list...
                                        Task BackgroundTask = Task.Factory.StartNew(
                                            () =>
                                            {
                                                IdentifyDeviceTask(this, address);
                                            }
                                               , TaskCreationOptions.PreferFairness);
                                        // The tasks are tracked so the method waits for every
                                        // fetch before returning.
                                        DeviceBackgroundTaskSet.Add(BackgroundTask);
                                    }
                                }
                            }
                        }
                    } while (bytesReceived > 0 && !IsCancelRequestPending);
                }
            }
            catch ( Exception ex )
            {
                ex.ToString();
            }


            // Waiting here makes the M-SEARCH DeviceAdded events come before the COM phase and
            // DiscoveryFinished. A Stop returns without waiting.
            if (!IsCancelRequestPending)
            {
                int count = DeviceBackgroundTaskSet.Count;

                while ( count != 0 )
                {
                    if (IsCancelRequestPending)
                    {
                        return;
                    }

                    // Walking backward lets RemoveAt run without shifting entries not yet visited.
                    for ( int i = count - 1; i >= 0; i-- )
                    {
                        if (IsCancelRequestPending)
                        {
                            break;
                        }
                        // "continue" in this switch continues the for loop, so only finished tasks
                        // are removed.
                        switch (DeviceBackgroundTaskSet[i].Status)
                        {
                            case TaskStatus.Created: continue;
                            case TaskStatus.WaitingForActivation: continue;
                            case TaskStatus.WaitingToRun: continue;
                            case TaskStatus.Running: continue;
                            case TaskStatus.WaitingForChildrenToComplete: continue;

                            case TaskStatus.RanToCompletion:
                            case TaskStatus.Canceled:
                            case TaskStatus.Faulted:
                                DeviceBackgroundTaskSet.RemoveAt(i);
                                break;
                        }
                    }

                    // The list is polled every 100 ms until it is empty.
                    Thread.Sleep(100);
                    count = DeviceBackgroundTaskSet.Count;
                }
            }
    }

    /// <summary>
    /// Fallback to Windows COM API UPnP Device/Service Discovery
    /// </summary>
    private void DoNormalUPnP()
    {
        try
        {
            if (_FallbackFinder == null)
            {
                // One finder is created and reused. A failure resets it, so the next call creates
                // a new one.
                _FallbackFinder = new UPnPDeviceFinder();
            }
            UPnPDevices devices = _FallbackFinder.FindByType("upnp:rootdevice", 0);

            if (devices != null)
            {
                foreach (UPnPDevice comDevice in devices)
                {
                    if (IsCancelRequestPending)
                    {
                        break;
                    }

                    if (IsMatchingDevice(comDevice.Type))
                    {
                        Device device = new Device(comDevice);

                        // This key uses the IP, not a URL, so a device found by both phases can be
                        // reported twice.
                        string address = device.IP;
                        string type = device.Type;

                        if (!AddToWorkingSet(address, type))
                        {
                                // COM devices are reported synchronously, on the thread that
                                // called Refresh.
                                OnDeviceAdded(device);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _FallbackFinder = null;
            ex.ToString();
        }
    }

    // M-SEARCH Helper Methods for UPnP Scanner/ Device Discovery

    /// <summary>
    /// Parses the m search reply, creating a device from its USN header
    /// </summary>
    /// <param name="resp">The resp.</param>
    /// <returns>Device instance, or null when no USN header is present</returns>
    private Device ParseDevice(string resp)
    {
        string[] lines = resp.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

        foreach ( string line in lines )
        {
            // The first USN header wins; with no USN the caller gets null and ignores the
            // response.
            if ( line.ToLower().StartsWith("usn:") )
            {
                string usn = line.Substring(4).Trim();
                return new Device(usn);
            }
        }

        return null;
    }

    #region Default Constructor
    /// <summary>
    /// Default constructor
    /// </summary>
    public UPnP()
    {        
        // The HOST header of the request names the multicast group wherever the request is sent.
        SearchEndPoint = new IPEndPoint(IPAddress.Broadcast, 1900);
    }
    #endregion /* default constructor*/
}

/// <summary>
/// The list stays ordered only through InsertSorted; the inherited Add and Insert skip the
/// ordering.
/// </summary>
public class SortedList<T> : List<T>
{
    public int InsertSorted(T item)
    {
        // This uses the default comparer. A negative result is the complement of the insertion
        // point: for [a, c], searching b gives -2, and ~(-2) is 1.
        int index = BinarySearch(item);
        if (index < 0)
        {
            index = ~index;
            Insert(index, item);
        }
        // An existing item is not inserted again; its index is returned.
        return index;
    }

    public new bool Contains(T item)
    {
        // This hides List.Contains and holds only while the list is sorted.
        return (BinarySearch(item) >= 0);
    }
}


}

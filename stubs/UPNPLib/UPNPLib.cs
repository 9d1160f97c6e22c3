// Stand-in for the Windows UPnP COM types (upnp.dll through its interop assembly UPNPLib) that
// TalbeDex calls: the device finder, its result collection and a found device. There is no COM
// and no Windows UPnP service here, so the finder finds no devices, as on a machine whose UPnP
// service finds none. Compiled into TalbeDex.dll.
using System.Collections.Generic;

namespace UPNPLib
{
    public class UPnPDeviceFinder
    {
        public UPnPDevices FindByType(string bstrTypeURI, int lFlags)
        {
            return new UPnPDevices();
        }
    }

    public class UPnPDevices : List<UPnPDevice>
    {
    }

    public interface UPnPDevice
    {
        string Type { get; }

        string FriendlyName { get; }

        string ManufacturerName { get; }

        string Description { get; }

        string ModelName { get; }

        string ModelNumber { get; }

        string SerialNumber { get; }

        string UniqueDeviceName { get; }

        string PresentationURL { get; }
    }
}

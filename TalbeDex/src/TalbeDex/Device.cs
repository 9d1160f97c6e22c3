using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using UPNPLib;

namespace TalbeDex
{
    /// <summary>
    /// A UPnP device, read from its description document, from the Windows UPnP service, or (for a
    /// device that says byebye) from the USN of its notice, which gives only its UDN.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// From the device element of the description document read at location; relative URLs
        /// resolve against the document's URLBase, or else against location.
        /// </summary>
        public Device(XmlElement deviceNode, XPathNavigator nav, string location)
        {
            Type = Field(deviceNode, "deviceType");
            FriendlyName = Field(deviceNode, "friendlyName");
            Manufacturer = Field(deviceNode, "manufacturer");
            ModelDescription = Field(deviceNode, "modelDescription");
            ModelName = Field(deviceNode, "modelName");
            ModelNumber = Field(deviceNode, "modelNumber");
            SerialNumber = Field(deviceNode, "serialNumber");
            UDN = Field(deviceNode, "UDN");
            PresentationURLOrganic = Field(deviceNode, "presentationURL");
            MacAddress = MacAddressOf(UDN);
            IP = new Uri(location).Host;

            XmlNamespaceManager ns = new XmlNamespaceManager(nav.NameTable);
            ns.AddNamespace("u", deviceNode.NamespaceURI);
            XPathNavigator urlBase = nav.SelectSingleNode("/u:root/u:URLBase", ns);
            if (PresentationURLOrganic != null)
            {
                PresentationURL = new Uri(new Uri(urlBase != null ? urlBase.Value.Trim() : location), PresentationURLOrganic).ToString();
            }
        }

        /// <summary>
        /// From a device the Windows UPnP service found; its URLs are already absolute.
        /// </summary>
        public Device(UPnPDevice comDevice)
        {
            Type = comDevice.Type;
            FriendlyName = comDevice.FriendlyName;
            Manufacturer = comDevice.ManufacturerName;
            ModelDescription = comDevice.Description;
            ModelName = comDevice.ModelName;
            ModelNumber = comDevice.ModelNumber;
            SerialNumber = comDevice.SerialNumber;
            UDN = comDevice.UniqueDeviceName;
            PresentationURLOrganic = PresentationURL = comDevice.PresentationURL;
            MacAddress = MacAddressOf(UDN);
            IP = new Uri(((IUPnPDeviceDocumentAccess)comDevice).GetDocumentURL()).Host;
        }

        /// <summary>
        /// From an SSDP USN, "uuid:device-UUID" or "uuid:device-UUID::type".
        /// </summary>
        public Device(string usn)
        {
            int end = usn.IndexOf("::", StringComparison.Ordinal);
            UDN = end < 0 ? usn : usn.Substring(0, end);
            MacAddress = MacAddressOf(UDN);
        }

        public string IP { get; private set; }

        public string Type { get; private set; }

        /// <summary>
        /// Only for devices whose UDN is a time-based (version 1) UUID, which ends in the IEEE 802
        /// address of the device that made it; null for others.
        /// </summary>
        public string MacAddress { get; private set; }

        public string FriendlyName { get; private set; }

        public string Manufacturer { get; private set; }

        public string ModelDescription { get; private set; }

        public string ModelName { get; private set; }

        public string ModelNumber { get; private set; }

        public string SerialNumber { get; private set; }

        public string UDN { get; private set; }

        /// <summary>
        /// The presentation URL made absolute.
        /// </summary>
        public string PresentationURL { get; private set; }

        /// <summary>
        /// The presentation URL as the device gives it.
        /// </summary>
        public string PresentationURLOrganic { get; private set; }

        private static string Field(XmlElement deviceNode, string name)
        {
            XmlElement field = deviceNode[name];
            return field == null ? null : field.InnerText.Trim();
        }

        private static string MacAddressOf(string udn)
        {
            Match match = Regex.Match(udn ?? string.Empty, "^uuid:[0-9a-f]{8}-[0-9a-f]{4}-1[0-9a-f]{3}-[0-9a-f]{4}-([0-9a-f]{12})$", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
        }
    }
}

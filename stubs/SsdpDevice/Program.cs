// Stand-in for a UPnP storage device on the network. It answers SSDP M-SEARCH requests (for
// ssdp:all or its device type) on a UDP port of 127.0.0.1 with the LOCATION of its description
// document, and serves that document (description.xml beside it) over HTTP on 127.0.0.1. It
// prints its SSDP port on the first line and runs until its standard input closes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace SsdpDevice
{
    class Program
    {
        static void Main(string[] args)
        {
            byte[] description = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "description.xml"));
            XmlDocument doc = new XmlDocument();
            doc.Load(new MemoryStream(description));
            XmlElement device = doc.DocumentElement["device"];
            string deviceType = device["deviceType"].InnerText, udn = device["UDN"].InnerText;

            TcpListener http = new TcpListener(IPAddress.Loopback, 0);
            http.Start();
            string location = "http://127.0.0.1:" + ((IPEndPoint)http.LocalEndpoint).Port + "/description.xml";
            new Thread(() => { while (true) Serve(http.AcceptTcpClient(), description); }) { IsBackground = true }.Start();

            UdpClient ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Console.WriteLine(((IPEndPoint)ssdp.Client.LocalEndPoint).Port);
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    string request = Encoding.ASCII.GetString(ssdp.Receive(ref from));
                    string st = HeaderOf(request, "ST");
                    // A UPnP device also answers ST upnp:rootdevice and its own uuid and waits a
                    // random delay up to MX seconds; this one answers only these two targets, with
                    // one reply, at once.
                    if (request.StartsWith("M-SEARCH * ", StringComparison.OrdinalIgnoreCase) && (st == "ssdp:all" || st == deviceType))
                    {
                        byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nSERVER: Linux UPnP/1.0 SsdpDevice/1.0\r\nST: " +
                            deviceType + "\r\nUSN: " + udn + "::" + deviceType + "\r\nLOCATION: " + location + "\r\n\r\n");
                        ssdp.Send(response, response.Length, from);
                    }
                }
            }) { IsBackground = true }.Start();

            Console.In.ReadToEnd();
        }

        static string HeaderOf(string message, string name)
        {
            foreach (string line in message.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(name.Length + 1).Trim();
            }
            return null;
        }

        // One HTTP request: GET /description.xml gives the document, anything else 404.
        static void Serve(TcpClient client, byte[] description)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string requestLine = reader.ReadLine() ?? string.Empty;
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                bool found = requestLine.StartsWith("GET /description.xml ");
                byte[] body = found ? description : new byte[0];
                byte[] head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                    "\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }
}

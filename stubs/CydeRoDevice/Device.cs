/*
 * Stand-in for a CydeRo base unit, for tests and tries inside stubs/lan only. It answers what
 * GardeLor's SSDP, HTTP and JSON classes ask of a unit, always from 127.0.0.2: an M-SEARCH on the
 * group 239.255.255.250 (ports 1900 and 1901) with a unicast reply, a NOTIFY to that group about
 * once a second, "WAIO DISCOVERY" on 30981 and 30982 with a unicast reply, and GET
 * /description.json on port 80 with a report built from its settings.
 * Use: CydeRoDevice [--serial S] [--channel N] [--mode stereo|mono] [--users 2,0,1] [--discovery IP,IP]
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CydeRoDevice
{
    public class Device : IDisposable
    {
        public const string DEVICE_IP = "127.0.0.2";
        const string GROUP_IP = "239.255.255.250";
        const string LOCATION = "LOCATION: http://" + DEVICE_IP + "/description.json\r\n";
        static readonly int[] SSDP_PORTS = { 1900, 1901 };
        static readonly int[] BROAD_PORTS = { 30981, 30982 };

        private readonly string description;
        private readonly string usn;
        private readonly UdpClient reply = new UdpClient(new IPEndPoint(IPAddress.Parse(DEVICE_IP), 0));
        private readonly List<UdpClient> listeners = new List<UdpClient>();
        private readonly TcpListener http = new TcpListener(IPAddress.Parse(DEVICE_IP), 80);
        private readonly Timer notify;

        public static void Main(string[] args)
        {
            using (Device device = new Device(args))
            {
                Console.WriteLine("CydeRo device stand-in on " + DEVICE_IP + ", Ctrl+C ends it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public Device(params string[] args)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "--serial", "WAIO0001" }, { "--channel", "0" }, { "--mode", "stereo" }, { "--users", "" }, { "--discovery", "" }
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                settings[args[i]] = args[i + 1];
            }
            string[] users = settings["--users"].Split(',', StringSplitOptions.RemoveEmptyEntries);
            description = JsonSerializer.Serialize(new
            {
                config = new
                {
                    waioSerialNumber = settings["--serial"],
                    waioBaseChannel = settings["--channel"],
                    waioMode = settings["--mode"],
                    waioUsers = Enumerable.Range(0, users.Length).ToDictionary(i => i.ToString(), i => users[i]),
                    discoverylist = settings["--discovery"].Split(',', StringSplitOptions.RemoveEmptyEntries)
                }
            }, new JsonSerializerOptions { WriteIndented = true });
            usn = "USN: uuid:waio-" + settings["--serial"] + "\r\n";

            foreach (int port in SSDP_PORTS.Concat(BROAD_PORTS))
            {
                UdpClient listener = new UdpClient();
                listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.EnableBroadcast = true;
                listener.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                if (SSDP_PORTS.Contains(port))
                {
                    listener.JoinMulticastGroup(IPAddress.Parse(GROUP_IP));
                }
                listeners.Add(listener);
                Task.Run(() => Answer(listener));
            }
            http.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            http.Start();
            Task.Run(Serve);
            notify = new Timer(_ => Notify(), null, 0, 1000);
        }

        /// <summary>
        /// Replies to M-SEARCH and WAIO DISCOVERY from one listener; everything else is ignored.
        /// </summary>
        private async Task Answer(UdpClient listener)
        {
            try
            {
                while (true)
                {
                    UdpReceiveResult request = await listener.ReceiveAsync();
                    string text = Encoding.ASCII.GetString(request.Buffer);
                    string answer = null;
                    if (text.StartsWith("M-SEARCH"))
                    {
                        answer = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nST: upnp:rootdevice\r\n" + usn + "SERVER: waio/1.0\r\n" + LOCATION + "\r\n";
                    }
                    else if (text.StartsWith("WAIO DISCOVERY"))
                    {
                        answer = "waio " + usn;
                    }
                    if (answer != null)
                    {
                        Debug.WriteLine(String.Format("Answering {0}", request.RemoteEndPoint));
                        byte[] data = Encoding.ASCII.GetBytes(answer);
                        reply.Send(data, data.Length, request.RemoteEndPoint);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Notify()
        {
            byte[] data = Encoding.ASCII.GetBytes("NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nNT: upnp:rootdevice\r\nNTS: ssdp:alive\r\n" + usn + "SERVER: waio/1.0\r\n" + LOCATION + "\r\n");
            foreach (int port in SSDP_PORTS)
            {
                try
                {
                    reply.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(GROUP_IP), port));
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// A minimal HTTP/1.1 server: the report for GET /description.json, 404 for anything else.
        /// </summary>
        private async Task Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = await http.AcceptTcpClientAsync())
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        StringBuilder request = new StringBuilder();
                        byte[] buffer = new byte[4096];
                        int read;
                        while (!request.ToString().Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                        }
                        string[] line = request.ToString().Split(' ');
                        bool found = line.Length > 1 && line[0] == "GET" && line[1] == "/description.json";
                        string body = found ? description : "Not Found";
                        byte[] content = Encoding.UTF8.GetBytes(body);
                        string head = String.Format("HTTP/1.1 {0}\r\nContent-Type: {1}\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
                            found ? "200 OK" : "404 Not Found", found ? "application/json" : "text/plain", content.Length);
                        byte[] headBytes = Encoding.ASCII.GetBytes(head);
                        await stream.WriteAsync(headBytes, 0, headBytes.Length);
                        await stream.WriteAsync(content, 0, content.Length);
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        public void Dispose()
        {
            notify.Dispose();
            http.Stop();
            foreach (UdpClient listener in listeners)
            {
                listener.Close();
            }
            reply.Close();
        }
    }
}

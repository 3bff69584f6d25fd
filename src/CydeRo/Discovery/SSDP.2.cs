/*
 * Finds hosts on the local network in four ways and reports each one through ReceivedNotifyEvent,
 * with a DISCO_* flag naming the way it was found. The first sends an SSDP M-SEARCH to the
 * multicast group and reads replies on a per-search port. The second is a passive listener joined
 * to the SSDP group, the third broadcasts a fixed request and listens on the same port, and the
 * fourth runs DNS lookups of a fixed set of host names. Each entry point queues its work on the
 * thread pool and returns at once, so events fire on pool threads. The UDP listeners poll for two
 * to three seconds, bounded by getEndTime, and drop packets whose sender equals the address from
 * LocalIPAddress.
 */
using System;
using System.Windows;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace CydeRo.Discovery
{
    /// <summary>
    /// SSDP And other service discovery
    /// </summary>
    class SSDP
    {
        /// <summary>
        /// Raised once per accepted packet or resolved address: IpAddress is the reported host,
        /// discoveryFlag is the single DISCO_* bit of the method that found it, and message is the
        /// trimmed packet text, or null for DNS results.
        /// </summary>
        public delegate void ReceivedNotify(string IpAddress, int discoveryFlag, string message);
        public delegate void SSDPSocketError(string error);
        /// <summary>
        /// Invoked on thread-pool threads, and for the UDP methods inside the receive loop's try
        /// block, so a handler that throws ends that loop early.
        /// </summary>
        public event ReceivedNotify ReceivedNotifyEvent;
        public event SSDPSocketError SSDPSocketErrorEvent;
        /// <summary>
        /// Used both as the socket receive timeout and, through getEndTime, as the listening
        /// window: 2400 / 1000 is 2 by integer division, plus 1, so loops run until three
        /// whole-second ticks of unixTime have passed.
        /// </summary>
        public const int DISCO_TIMEOUT_MS = 2400;
        public const int DISCO_MSEARCH = 1;
        public const int DISCO_MCAST = 2;
        public const int DISCO_BCAST = 4;
        public const int DISCO_DNSSRC = 8;
        public const int DISCO_DNSNAME = 16;
        /// <summary>
        /// Sum of the five method bits above (1+2+4+8+16).
        /// </summary>
        public const int DISCO_ALL = 31;
        public const int DISCO_SSDP_PORT = 1900;
        public const int DISCO_SSDP_PORT_ALT = 1901;
        /// <summary>
        /// The standard SSDP multicast group; M-SEARCH requests are sent here and
        /// DiscoverHostsMulticastReceive joins it.
        /// </summary>
        public const string DISCO_SSDP_IP = "239.255.255.250";
        /// <summary>
        /// Standard SSDP search text; ST ssdp:all asks every device and service type to answer, and
        /// the blank line ends the header block.
        /// </summary>
        public const string DISCO_SSDP_REQUEST =
                    "M-SEARCH * HTTP/1.1\r\n" +
                    "HOST: 239.255.255.250:1900\r\n" +
                    "MAN: \"ssdp:discover\"\r\n" +
                    "MX: 10\r\n" +
                    "ST: ssdp:all\r\n\r\n";
        public const int DISCO_BROAD_PORT = 30981;
        public const int DISCO_BROAD_PORT_ALT = 30982;
        /// <summary>
        /// The trailing NUL is encoded and sent with the request; received text has trailing NULs
        /// trimmed before use.
        /// </summary>
        public const string DISCO_BROAD_REQUEST = "WAIO DISCOVERY\0";
        public const int DISCO_TOBROAD_MS = 2500;
        /// <summary>
        /// This sets how many numbered names are built. The DNS wait counts a completion for every
        /// name, the bare prefix too.
        /// </summary>
        public const int MAX_DNS_LOOKUPS = 4;
        public const string DISCO_DNS_PREFIX = "cydero";

        /// <summary>
        /// Bounds for the search port: the default constructor starts between 57301 and 57350, and
        /// DiscoverHosts wraps back to PORT_LOW once the port passes PORT_HIGH.
        /// </summary>
        private const int PORT_LOW = 57301;
        private const int PORT_HIGH = 57399;
        /// <summary>
        /// Holds the port most recently chosen by DiscoverHosts; each call adds one before binding.
        /// </summary>
        public int UdpPort { get; set; }
        public bool StopReceiving { get; set; }
        /// <summary>
        /// Counts finished lookups for the current DNS run; DiscoverHostsDns resets it, and the
        /// callbacks raise it under the lock on the result list that MultiHostDnsLookup waits on.
        /// </summary>
        private int DnsLookupsCompleted { get; set; }
        /// <summary>
        /// Filled by GetDnsSearchSuffix once a suitable adapter has a suffix; while it stays null,
        /// every call scans the adapters again.
        /// </summary>
        private string DnsSuffix { get; set; }

        /// <summary>
        /// constructor
        /// </summary>
        public SSDP()
        {
            // Random.Next(0, 50) gives 0 to 49, so the start is 57301 to 57350, and the first
            // search binds one above it.
            Random random = new Random();
            UdpPort = PORT_LOW + random.Next(0, 50);
        }

        public SSDP(int port)
        {
            // Taken as given, without a range check; DiscoverHosts still adds one before binding,
            // so SSDP(5000) searches from 5001, while SSDP(57399) wraps to 57301.
            UdpPort = port;
        }

        /// <summary>
        /// Discover Hosts with SSP multicast M-SEARCH request
        /// </summary>
        /// <param name="port"></param>
        public void DiscoverHosts(int port = DISCO_SSDP_PORT)
        {
            // get local ip so we can respond/listen on that adapter (for multiple networks/vms).
            string localIp = LocalIPAddress();

            // Increment with wrap: 57398 becomes 57399 and is used, while 57399 becomes 57400,
            // which is above PORT_HIGH, so 57301 is used.
            if ((UdpPort = UdpPort+1)>PORT_HIGH)
                UdpPort = PORT_LOW;
            // Each search binds the port chosen here, even if another call moves UdpPort on first.
            int searchPort = UdpPort;

            // Queue this on a thread

            ThreadPool.QueueUserWorkItem(delegate(object param0)
            {
                UdpClient udp = null;
                try
                {
                    // SSDP replies to an M-SEARCH go back to the sender's port, so this one socket
                    // both sends the request and reads the answers.
                    udp = new UdpClient(searchPort);
                    // A multicast TTL of 7 lets the request cross up to that many router hops.
                    udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 7);
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, DISCO_TIMEOUT_MS);

                    // Send Discovery Packet
                    IPEndPoint sendPoint = new IPEndPoint(IPAddress.Parse(DISCO_SSDP_IP), port);
                    udp.Client.ReceiveTimeout = DISCO_TIMEOUT_MS;
                    byte[] request = Encoding.ASCII.GetBytes(DISCO_SSDP_REQUEST);
                    Debug.WriteLine(String.Format("Sending:\n{0}\n\nTo: {1}", DISCO_SSDP_REQUEST, sendPoint));
                    udp.Send(request, request.Length, sendPoint);
                }
                catch (Exception e)
                {
                    // Setup and send failures are only logged here; no error event is raised.
                    Debug.Write("Failed to use M-SEARCH for discovery. " + e.Message);
                }

                // Receive Responses to Discovery
                IPEndPoint endpoint =
                    new IPEndPoint(IPAddress.Any, port);

                Debug.WriteLine("Listening on " + localIp + ":" + searchPort);

                // listen for responses until the timeout.
                int start = unixTime();
                // Deadline in whole Unix seconds: started at 100.9 s, unixTime gives 100 and the
                // end is 103, so listening lasts about 2.1 s, while a start at exactly 100.0 s
                // gives 3 s.
                int endTime = getEndTime();
                while (start < endTime)
                {
                    try
                    {
                        // Polling Available and sleeping 10 ms keeps Receive from blocking past
                        // the deadline, because Receive is only called once a datagram is already
                        // queued.
                        if (udp.Available > 0)
                        {
                            Debug.Write("\nWaiting for responses...\n");
                            // Receive overwrites endpoint with the sender's address and port,
                            // which the local-address check below reads.
                            byte[] receive = udp.Receive(ref endpoint);
                            string response = Encoding.ASCII.GetString(receive);
                            // ASCII decoding turns bytes above 127 into '?'; trailing NUL padding
                            // is removed before the whitespace trim.
                            string message = response.TrimEnd('\0').Trim();

                            // Compares dotted text, so it only matches a sender using the same
                            // IPv4 address LocalIPAddress picked; traffic from another local
                            // adapter passes.
                            if (!localIp.Equals(endpoint.Address.ToString()))
                            {
                                // Use event to notify any listeners of our response
                                // lets let the listener parse the response.
                                Debug.WriteLine(String.Format("\n\nReceived '{1}', response from {0}.\n", endpoint.Address.ToString(), message));

                                // Only replies that contain the lowercase text "waio" and yield a
                                // host from a LOCATION header are reported.
                                if (isValidWaioResponse(message))
                                {
                                    string parsedIpAddress = parseMcastResponse(message);
                                    if (null != parsedIpAddress)
                                    {
                                        // The reported address comes from the LOCATION URL, not
                                        // from the sender, so a device advertising another host's
                                        // URL reports that host.
                                        ReceivedNotifyEvent(parsedIpAddress, DISCO_MSEARCH, message);
                                    }
                                }
                            }
                            else
                            {
                                Debug.WriteLine(String.Format("\n\nReceived '{1}' from localhost ({0}), response ignored.\n\n", endpoint.Address.ToString(), message));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine("\n\nException:" + e.ToString());
                        // Any receive or handler exception ends listening early; the socket is
                        // still closed below.
                        break;
                    }
                    start = unixTime();
                    Thread.Sleep(10);
                }
                Debug.WriteLine("\n\nDiscoverHosts Response timed out!");

                if (null != udp)
                {
                    // Reached on both normal timeout and early exit from the loop.
                    udp.Close();
                }
            });

        }

        /// <summary>
        /// Start a thread to receive discovery notifications
        /// </summary>
        public void DiscoverHostsMulticastReceive(int port=DISCO_SSDP_PORT)
        {
            // Set up to issue notifications
            IPAddress ip = IPAddress.Parse(DISCO_SSDP_IP);
            // Read on the calling thread before queuing, so the host-name lookup happens once per
            // call.
            string localIp = LocalIPAddress();

            // Queue this on a thread
            ThreadPool.QueueUserWorkItem(delegate(object param0)
            {
                UdpClient udp = null;
                try
                {
                    udp = new UdpClient();
                    // Non-exclusive use and ReuseAddress let this socket share the SSDP port with
                    // other listeners on the machine; they must be set before Bind to take effect.
                    udp.ExclusiveAddressUse = false;
                    udp.EnableBroadcast = true;
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    // Receive buffer of 4100 bytes, 4 KiB plus 4.
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 1024 * 4 + 4);
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, DISCO_TIMEOUT_MS);
                    udp.Client.ReceiveTimeout = DISCO_TIMEOUT_MS;
                    // Bound to every interface on the SSDP port, so group traffic arrives whatever
                    // adapter carries it.
                    udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                    // The group is joined with a multicast TTL of 4, after Bind: Windows refuses a
                    // join on an unbound socket.
                    udp.JoinMulticastGroup(ip, 4);
                }
                catch (Exception e)
                {
                    Debug.Write("Failed to setup socket for multicast!\n\n" + e);
                    // Setup failure ends this listener without raising any event.
                    return;
                }

                // Receive Responses to Discovery
                IPEndPoint endpoint =
                    new IPEndPoint(IPAddress.Any, port);

                Debug.WriteLine("Listening on " + localIp + ":" + port);

                // listen for responses until the timeout.
                int start = unixTime();
                int endTime = getEndTime();
                while (start < endTime)
                {
                    try
                    {
                        if (udp.Available > 0)
                        {
                            Debug.Write("\nWaiting for responses...\n");
                            byte[] receive = udp.Receive(ref endpoint);
                            string response = Encoding.ASCII.GetString(receive);
                            string message = response.TrimEnd('\0').Trim();

                            if (!localIp.Equals(endpoint.Address.ToString()))
                            {
                                // Use event to notify any listeners of our response
                                // lets let the listener parse the response.
                                Debug.WriteLine(String.Format("\n\nReceived '{1}', response from {0}.\n", endpoint.Address.ToString(), message));

                                if (isValidWaioResponse(message))
                                {
                                    // The LOCATION parse only acts as a filter here; unlike
                                    // DiscoverHosts, the event carries the sender's address.
                                    string parsedIpAddress = parseMcastResponse(message);
                                    if (null != parsedIpAddress)
                                    {
                                        ReceivedNotifyEvent(endpoint.Address.ToString(), SSDP.DISCO_MCAST, message);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine("\n\nException:" + e.ToString());
                        break;
                    }
                    start = unixTime();
                    Thread.Sleep(10);
                }
                Debug.WriteLine("\n\nDiscoverHostsMulticastReceive Response timed out!");
                if (null != udp)
                {
                    udp.Close();
                }
            });

        }

        /// <summary>
        /// SSDP: Broadcast for discovery
        /// </summary>
        /// <param name="port"></param>
        public void DiscoverHostsBroadcast(int port = DISCO_BROAD_PORT)
        {
            // get local ip so we can respond on that adapter (for multiple networks).
            string localIp = LocalIPAddress();

            // Listen for a response first (CAN FAIL just on bind)
            ThreadPool.QueueUserWorkItem(delegate(object param0)
            {
                // Created outside the try so the catch can close it when Bind fails, for example
                // when localIp is empty and IPAddress.Parse throws.
                UdpClient udp = new UdpClient();
                try
                {
                    udp.ExclusiveAddressUse = false;
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // Bound to the local adapter's address on the discovery port, which the
                    // sending socket below also binds through ReuseAddress.
                    udp.Client.Bind(new IPEndPoint(IPAddress.Parse(localIp), port));
                }
                catch (Exception e)
                {
                    Debug.Write("Failed to setup socket for broadcast!\n\n" + e);
                    udp.Close();
                    return;
                }
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, DISCO_TIMEOUT_MS);
                udp.Client.ReceiveTimeout = DISCO_TIMEOUT_MS;

                // Receive Responses to Discovery
                IPEndPoint endpoint =
                    new IPEndPoint(IPAddress.Parse(localIp), 0);

                Debug.WriteLine("Listening on " + localIp + ".");

                // listen for responses until the timeout.
                int start = unixTime();
                int endTime = getEndTime();
                while (start < endTime)
                {
                    try
                    {
                        if (udp.Available > 0)
                        {
                            Debug.Write("\nWaiting for responses...\n");
                            byte[] receive = udp.Receive(ref endpoint);
                            string response = Encoding.ASCII.GetString(receive);
                            string message = response.TrimEnd('\0').Trim();

                            // A copy of our own broadcast delivered back to this socket has
                            // localIp as sender and is dropped here.
                            if (!localIp.Equals(endpoint.Address.ToString()))
                            {
                                // Use event to notify any listeners of our response
                                // lets let the listener parse the response.
                                Debug.WriteLine(String.Format("\n\nReceived '{1}', response from {0}.\n", endpoint.Address.ToString(), message));
                                // Unlike the SSDP paths, broadcast replies are reported without
                                // any content check, with the sender's address.
                                ReceivedNotifyEvent(endpoint.Address.ToString(), DISCO_BCAST, message);
                            }
                            else
                            {
                                Debug.WriteLine(String.Format("\n\nReceived '{1}' from localhost ({0}), response ignored.\n\n", endpoint.Address.ToString(), message));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine("\n\nException:" + e.ToString());
                        break;
                    }
                    start = unixTime();
                    Thread.Sleep(10);
                }
                Debug.WriteLine("\n\nDiscoverBroadcast Response timed out!");
                udp.Close();
            });

            // Wait for thread to bind first
            Thread.Sleep(100);

            // Send Request
            try
            {
                IPEndPoint sendPoint = new IPEndPoint(IPAddress.Broadcast, port);

                // Send Discovery Message
                Debug.WriteLine("Sending: " + DISCO_BROAD_REQUEST); 
                // A separate short-lived socket sends the request from the same local address and
                // port as the listener, so replies sent back to that port reach the listener
                // thread.
                using (UdpClient udp = new UdpClient())
                {
                    udp.ExclusiveAddressUse = false;
                    udp.EnableBroadcast = true;
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    // This Bind succeeds next to the listener only because both sockets set
                    // ReuseAddress before binding.
                    udp.Client.Bind(new IPEndPoint(IPAddress.Parse(localIp), port));
                    Byte[] request = Encoding.ASCII.GetBytes(DISCO_BROAD_REQUEST);
                    udp.Send(request, request.Length, sendPoint);
                }
            }
            catch (Exception e)
            {
                // Send errors are logged and swallowed; the listener keeps running until its
                // deadline.
                Debug.Write(e);
            }
        }


        /// <summary>
        /// Query all known hosts for SsAudioServer via DNS
        /// </summary>
        /// <param name="includeSearchDomain"></param>
        public void DiscoverHostsDns(bool includeSearchDomain=true)
        {
            // Reset before any lookup starts, because MultiHostDnsLookup waits until this count
            // reaches the number of names; overlapping runs on one instance would share the same
            // counter.
            DnsLookupsCompleted = 0;

            // Create our list of hosts first
            List<string> hosts = new List<string>(MAX_DNS_LOOKUPS);
            // The bare prefix is added once and never gets the search suffix, giving 1 +
            // MAX_DNS_LOOKUPS = 5 names; the list capacity is only a starting size.
            hosts.Add(DISCO_DNS_PREFIX);
            for (int i = 1; i <= MAX_DNS_LOOKUPS; i++)
            {
                // This yields numbered names, for example "cydero-1" up to "cydero-4" when
                // MAX_DNS_LOOKUPS is 4.
                string host = String.Format("{0}-{1:d}", DISCO_DNS_PREFIX, i);
                if (includeSearchDomain)
                {
                    // Called on each pass, but once a suffix is found the cached value is
                    // returned; with no suffix the names stay unqualified, e.g. "cydero-2" instead
                    // of "cydero-2.example".
                    string dnsSuffix = GetDnsSearchSuffix();
                    if (null != dnsSuffix)
                    {
                        host = host + "." + dnsSuffix;
                    }
                }
                Debug.WriteLine(String.Format("\nLooking Up: {0}", host));
                hosts.Add(host);
            }

            ThreadPool.QueueUserWorkItem(delegate(object param0)
            {
                // Blocks this pool thread until every name has completed, with no overall timeout.
                List<IPAddress> discoIps = MultiHostDnsLookup(hosts);

                // We are done. Send notifications
                lock (discoIps)
                {
                    // The flag tells listeners whether suffixed names (DISCO_DNSSRC) or bare names
                    // (DISCO_DNSNAME) were requested, even when no suffix was found.
                    int flag = (includeSearchDomain ? DISCO_DNSSRC : DISCO_DNSNAME);
                    foreach (IPAddress discoIp in discoIps)
                    {
                        // There is no de-duplication, so an address resolved by two names is
                        // reported twice.
                        ReceivedNotifyEvent(discoIp.ToString(), flag, null);
                    }
                }
            });
        }

        /// <summary>
        /// Completion handler for one Dns.BeginGetHostAddresses call; AsyncState is the shared
        /// result list, used as the data, the lock and the signal object.
        /// </summary>
        private void GetHostAddressesCallback(IAsyncResult result)
        {
            List<IPAddress> discoIps = (List<IPAddress>)result.AsyncState;
            try
            {
                IPAddress[] addresses = Dns.EndGetHostAddresses(result);
                IPAddress ipv4 = null;

                foreach (IPAddress ip in addresses)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipv4 = ip;
                    }
                }

                lock (discoIps)
                {
                    Debug.WriteLine(String.Format("Discovered IP via Dns: {0}", ipv4));
                    if ( null != ipv4 )
                    {
                        discoIps.Add(ipv4);
                    }
                    // Every path, success or failure, raises the count and pulses, so the waiter
                    // in MultiHostDnsLookup is not left waiting on a name that failed.
                    DnsLookupsCompleted += 1;
                    Monitor.PulseAll(discoIps);
                }
            }
            // Can't resolve, SocketException
            catch (SocketException )
            {
                lock (discoIps)
                {
                    DnsLookupsCompleted += 1;
                    Monitor.PulseAll(discoIps);
                }
            }
            // Something terrible! Don't wait to fail
            catch (Exception e)
            {
                Trace.WriteLine(e.Message, "ERROR");
                lock (discoIps)
                {
                    DnsLookupsCompleted += 1;
                    Monitor.PulseAll(discoIps);
                }
            }
        }

        /// <summary>
        /// Query all known hosts for SsAudioServer via DNS
        /// </summary>
        public List<IPAddress> MultiHostDnsLookup(List<string> hosts)
        {
            // Also the monitor object: callbacks lock it to add results, and this thread waits on
            // it.
            List<IPAddress> discoIps = new List<IPAddress>();

            foreach (string host in hosts)
            {
                // All lookups start at once, and their callbacks may run on other threads, even
                // before the wait below begins.
                Dns.BeginGetHostAddresses(host, new AsyncCallback(GetHostAddressesCallback), discoIps);
            }

            // Wait for all responses
            lock (discoIps)
            {
                // Rechecked in a loop because each completion wakes the waiter, and completions
                // that finished before the lock was taken leave no pulse behind, only the raised
                // count.
                while (DnsLookupsCompleted < hosts.Count)
                {
                    // Wait releases the lock so callbacks can enter, and takes it back before the
                    // count is checked again.
                    Monitor.Wait(discoIps);
                }
            }

            return discoIps;
        }

        /// <summary>
        /// Obtain the existing DNS suffix used for search
        /// </summary>
        /// <returns></returns>
        public string GetDnsSearchSuffix()
        {
            // Only the first adapter, in enumeration order, of a wireless or Ethernet type with a
            // non-empty suffix supplies the value.
            if (null == DnsSuffix)
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface nic in nics)
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
                    {
                        // Get DNS Servers
                        IPInterfaceProperties p = nic.GetIPProperties();
                        if (null != p.DnsSuffix && !p.DnsSuffix.Equals(""))
                        {
                            DnsSuffix = p.DnsSuffix;
                            Debug.WriteLine(String.Format("Found Dns suffix: {0}", DnsSuffix));
                            break;
                        }
                    }
                }
            }
            return DnsSuffix;
        }

        /// <summary>
        /// Get Unix time in seconds
        /// </summary>
        /// <returns></returns>
        public static int unixTime()
        {
            // Whole seconds since the Unix epoch, truncated to int; fractional seconds are
            // dropped, so deadlines built on it are coarse.
            return (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }


        /// <summary>
        /// Get Unix time in seconds, when the operation should end (so caller can loop while waiting)
        /// </summary>
        /// <returns></returns>
        public static int getEndTime(int timeoutMS=DISCO_TIMEOUT_MS)
        {
            // +1 is so a float from the timeoutMS will round up
            return unixTime()+(timeoutMS/1000)+1;
        }

        /// <summary>
        /// Get Unix time in milliseconds
        /// </summary>
        /// <returns></returns>
        public static long unixTimeMs()
        {
            // Built from whole seconds, so the value always ends in 000: 100 s gives 100000.
            return 1000L * unixTime();
        }

        /// <summary>
        /// Obtain local ip address
        /// </summary>
        /// <returns></returns>
        public static string LocalIPAddress()
        {
            // Lazy way to obtain local IP
            IPHostEntry host;
            // Returned unchanged when no IPv4 address exists; the broadcast path's IPAddress.Parse
            // then throws and the UDP local-sender checks match nothing.
            string localIP = "";
            // Resolves this machine's own host name and takes the first IPv4 address; with several
            // adapters, which one is picked depends on resolver order.
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    Debug.WriteLine(String.Format("Found Local IP: {0}", ip.ToString()));
                    localIP = ip.ToString();
                    break;

                }
            }
            return localIP;
        }

        /// <summary>
        /// Parse the host address from the LOCATION header; e.g., LOCATION: http://host/... => host
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private static string parseMcastResponse(string response)
        {
            string parsedIP = null;

            // Parse LOCATION
            int st = response.IndexOf("LOCATION:");
            if (st >= 0)
            {
                string location = response.Substring(st);
                string[] locationParts = location.Split(new[] { '/' });

                // Got IP, without a port
                if (locationParts.Length > 2)
                {
                    parsedIP = locationParts[2].Split(new[] { ':' })[0];
                }
            }

            return parsedIP;
        }

        /// <summary>
        /// Check to see if this the right response
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private static bool isValidWaioResponse(string response)
        {
            // Case-sensitive substring test anywhere in the message, for instance inside a SERVER
            // or USN header.
            return (-1 == response.IndexOf("waio")) ? false : true;
        }
    } // end class SSDP

}

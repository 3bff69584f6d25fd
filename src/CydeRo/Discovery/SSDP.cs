/*
 * Discovers receivers in four ways. Each public Discover method returns at once and does its work
 * on a thread-pool thread. The four ways are: an SSDP M-SEARCH sent to the UPnP multicast group,
 * with replies read on the same socket; a passive listener joined to that group; a UDP broadcast
 * request paired with a listener on the same port; and DNS lookups of fixed cydero host names.
 * Each listener polls its socket for two to three seconds, drops packets from the first local IPv4
 * address, and raises ReceivedNotifyEvent with an address and a DISCO_* flag. The DNS path waits
 * on a shared address list that the lookup callbacks fill and pulse, counting completions in
 * DnsLookupsCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace CydeRo.Discovery
{
    /// <summary>
    /// Each instance keeps a rotating local UDP port for M-SEARCH, a cached DNS search suffix and
    /// the completion counter for the current DNS batch.
    /// </summary>
    class SSDP
    {
        // Timeout Report in MS, includes M-Search Timeout and Broadcast Response window
        public const int DISCO_TIMEOUT_MS = 2400;   

        // Flag description for Service Discovery callback
        public const int DISCO_MCAST = 0x01;        // Discovered via Multicast
        public const int DISCO_MSEARCH = 0x02;      // Discovered via Multicast M-Search
        public const int DISCO_BCAST = 0x04;       // Discovered via Broadcast
        public const int DISCO_DNSSRC = 0x08;      // Discovered via Search Domain DNS
        public const int DISCO_DNSNAME = 0x10;     // Discovered via Default Name DNS
        public const int DISCO_ALL = 0x1F;         // Discovered via any discovery method

        // M-SEARCH Sent via SSDP
        public const int DISCO_SSDP_PORT = 1900;    // UPnP Service Port
        public const int DISCO_SSDP_PORT_ALT = 1901;    // Alternative UPnP Service Port
        public const string DISCO_SSDP_IP = "239.255.255.250"; // UPnP Service IP
        /// <summary>
        /// ST: ssdp:all asks every SSDP service to answer, and MX gives responders a maximum reply
        /// delay in seconds. The HOST header always names the standard group and port, even when
        /// DiscoverHosts targets another port.
        /// </summary>
        public const string DISCO_SSDP_REQUEST = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 10\r\nST: ssdp:all\r\n\r\n";

        // Broadcast discover message to WipCore
        public const int DISCO_BROAD_PORT = 30981;  // Port to send broadcast discover messages
        public const int DISCO_BROAD_PORT_ALT = 30982;  // Alternative port to send broadcast discover messages
        public const string DISCO_BROAD_REQUEST = "WAIO DISCOVERY\0";  // Discover WAIO to announce itself on the LAN

        /// <summary>
        /// Range for the M-SEARCH source port. The default constructor picks 57301 to 57350, and
        /// DiscoverHosts steps it up by one per call, wrapping past 57399 back to 57301.
        /// </summary>
        const int PORT_LOW = 57301;
        const int PORT_HIGH = 57399;

        /// <summary>
        /// The local port the M-SEARCH socket binds. Replies to the search come back to it, so it
        /// has to be free when DiscoverHosts runs.
        /// </summary>
        public int UdpPort { get; set; }

        public bool StopReceiving { get; set; }

        public const int DISCO_TOBROAD_MS = 2500; // How long to wait after sending discover multicast to sending discover broadcast. (Since responses are cached for this long)

        // DNS Discovery
        public const int MAX_DNS_LOOKUPS = 4;
        public const string DISCO_DNS_PREFIX = "cydero"; // WIP DNS will be cydero-xxxxx
        /// <summary>
        /// Counts finished DNS callbacks for the current batch. It is incremented under the address
        /// list's lock and reset to zero by DiscoverHostsDns before a batch starts.
        /// </summary>
        private int DnsLookupsCompleted { get; set; }
        /// <summary>
        /// Cache for GetDnsSearchSuffix. It stays null until an interface with a non-empty suffix
        /// is found, so a miss is searched again on every call.
        /// </summary>
        private string DnsSuffix { get; set; }


        // Parameters: IP address, Flag (one of the DISCO_* flags above) and Message
        public delegate void ReceivedNotify(string IpAddress, int discoveryFlag, string message);
        /// <summary>
        /// Raised on thread-pool threads and invoked without a null check, so attach a handler
        /// before starting any discovery; WPF handlers must marshal to the dispatcher before
        /// touching UI.
        /// </summary>
        public event ReceivedNotify ReceivedNotifyEvent;

        public delegate void SSDPSocketError(string error);
        public event SSDPSocketError SSDPSocketErrorEvent;

        /// <summary>
        /// Constructor for random port (Used for SSDP)
        /// </summary>
        public SSDP()
        {
            Random rand = new Random();
            // Next(0, 50) yields 0 to 49, so the start port is 57301 to 57350. The first
            // DiscoverHosts call increments it before binding.
            UdpPort = PORT_LOW + rand.Next(0, 50);
        }

        /// <summary>
        /// Constructor for fixed port - Used primarily for testing to output to specific DEBUG receiver
        /// </summary>
        /// <param name="port"></param>
        public SSDP(int port)
        {
            // The port is taken as given. DiscoverHosts increments it before binding, so
            // SSDP(5000) binds 5001 on the first search, while SSDP(57399) wraps to 57301.
            UdpPort = port;
        }

        /// <summary>
        /// Send SSDP multicast M-Search query and listen for responses
        /// </summary>
        /// <param name="port"></param>
        public void DiscoverHosts(int port = DISCO_SSDP_PORT)
        {
            // Determine host IP to find interface
            String localIP = LocalIPAddress();

            // Select a random port for service discovery
            UdpPort++;
            // Keeps successive searches on fresh ports inside the range; for example, 57399
            // becomes 57400, which wraps to 57301.
            if (UdpPort > PORT_HIGH) UdpPort = PORT_LOW;
            // Each search binds the port chosen here, even if another call moves UdpPort on first.
            int searchPort = UdpPort;

            // Kick discovery thread off to background (results pushed via callback)
            ThreadPool.QueueUserWorkItem(new WaitCallback((tCB) =>
            {
                // Declared outside the try so the receive loop and the final Close use the same
                // socket that sent the search. Replies are unicast back to its port.
                UdpClient discover = null;
                // Make discovery request
                try
                {
                    // Multicast on select discovery port
                    discover = new UdpClient(searchPort);
                    discover.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 7); // Rolls off multicast after 7 hops / we want local network only
                    // The receive timeout only matters if Receive blocks; the loop below avoids
                    // that by checking Available first.
                    discover.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, DISCO_TIMEOUT_MS);

                    // Multicast the M-Search statement
                    IPEndPoint ep = new IPEndPoint(IPAddress.Parse(DISCO_SSDP_IP), port);
                    discover.Client.ReceiveTimeout = DISCO_TIMEOUT_MS;

                    // Send M-Search statement (to target preferred port)
                    byte[] sendData = Encoding.ASCII.GetBytes(DISCO_SSDP_REQUEST);
                    Debug.WriteLine(String.Format("Sending:\n{0}\n\nTo: {1}", DISCO_SSDP_REQUEST, ep));
                    // Responders reply to the sender's address and UdpPort, which is why this same
                    // socket is read below.
                    discover.Send(sendData, sendData.Length, ep);
                }
                catch (Exception ex)
                {
                    // Only logged. If the socket was created, the loop below still listens on it.
                    Debug.Write("Failed to use M-SEARCH for discovery. " + ex.Message);
                }

                // Receive responses
                IPEndPoint RemoteIPEndPoint = new IPEndPoint(IPAddress.Any, port);
                Debug.WriteLine("Listening on " + localIP + ":" + searchPort);
                int startTime = unixTime();
                // getEndTime works in whole seconds, giving now plus 2 plus 1. So the window is 2
                // to 3 s: starting at 100.9 s gives end 103, and the loop stops at 103.0, about
                // 2.1 s later.
                int timeExpired = getEndTime();
                // Polling Available with a 10 ms sleep keeps Receive from blocking past the
                // deadline, so time is checked on every pass.
                while (startTime < timeExpired)
                {
                    try
                    {
                        // Process only if data is in buffer
                        if (discover.Available > 0)
                        {
                            Debug.Write("\nWaiting for responses...\n");

                            // Blocking receive - So ensure data is available
                            byte[] bytes = discover.Receive(ref RemoteIPEndPoint);

                            // Parse received data
                            var data = Encoding.ASCII.GetString(bytes).TrimEnd(new char[] { '\0' }).Trim();
                            // Only the first IPv4 address from LocalIPAddress is compared, so our
                            // own packets are dropped only when they arrive from that address.
                            if (!localIP.Equals(RemoteIPEndPoint.Address.ToString()))
                            {
                                Debug.WriteLine(String.Format("\n\nReceived '{1}', response from {0}.\n", RemoteIPEndPoint.Address.ToString(), data));

                                // Parse for valid responses
                                if (isValidWaioResponse(data))
                                {
                                    // The callback gets the host from LOCATION, without its port,
                                    // rather than the UDP sender address.
                                    string host = parseMcastResponse(data);
                                    if (host != null)
                                    {
                                        ReceivedNotifyEvent(host, DISCO_MSEARCH, data);
                                    }
                                }
                            }
                            else
                            {
                                Debug.WriteLine(String.Format("\n\nReceived '{1}' from localhost ({0}), response ignored.\n\n", RemoteIPEndPoint.Address.ToString(), data));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("\n\nException:" + ex.ToString());
                        // Any exception in the loop, including one thrown by an event handler,
                        // ends this worker once the socket is closed below.
                        break;
                    }
                    startTime = unixTime();
                    Thread.Sleep(10);
                }
                Debug.WriteLine("\n\nDiscoverHosts Response timed out!");

                // Close the socket
                if (discover != null)
                {
                    discover.Close();
                }
            }));
        }

        /// <summary>
        /// Receive SSDP multicast M-Search response
        /// </summary>
        /// <param name="port"></param>
        public void DiscoverHostsMulticastReceive(int port = DISCO_SSDP_PORT)
        {
            IPAddress multicastaddress = IPAddress.Parse(DISCO_SSDP_IP);
            String localIP = LocalIPAddress();

            // Kick discovery thread off to background (results pushed via callback)
            ThreadPool.QueueUserWorkItem(new WaitCallback((tCB) =>
            {
                UdpClient discover = null;

                try
                { 
                // Receive Responses
                    discover = new UdpClient();
                    // Address reuse must be set before Bind so this socket can share the SSDP port
                    // with other sockets already bound to it.
                    discover.ExclusiveAddressUse = false;
                    discover.EnableBroadcast = true;
                    discover.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    discover.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    discover.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 4100); // We are only expected responses with Title: WAIO, 4k should be good
                    discover.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, DISCO_TIMEOUT_MS);
                    discover.Client.ReceiveTimeout = DISCO_TIMEOUT_MS;

                    // Binds all interfaces on the given port (1900 by default), where SSDP
                    // announcements and searches from other hosts arrive. The group is joined
                    // after Bind, as Windows refuses a join on an unbound socket.
                    discover.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                    discover.JoinMulticastGroup(multicastaddress, 4);
                }
                catch (Exception ex)
                {
                    Debug.Write("Failed to setup socket for multicast!\n\n" + ex);
                    // Without a socket there is nothing to listen on, so the worker ends here.
                    return;
                }

                IPEndPoint RemoteIPEndPoint = new IPEndPoint(IPAddress.Any, port);
                Debug.WriteLine("Listening on " + localIP + ":" + port);
                int startTime = unixTime();
                int timeExpired = getEndTime();

                while (startTime < timeExpired)
                {
                    try
                    {
                        // Process only if data is in buffer
                        if (discover.Available > 0)
                        {
                            Debug.Write("\nWaiting for responses...\n");

                            // Blocking receive - So ensure data is available
                            byte[] bytes = discover.Receive(ref RemoteIPEndPoint);

                            // Parse received data
                            var data = Encoding.ASCII.GetString(bytes).TrimEnd(new char[] { '\0' }).Trim();
                            // Unlike the other listeners, packets from the local address are
                            // dropped without a log line.
                            if (!localIP.Equals(RemoteIPEndPoint.Address.ToString()))
                            {
                                Debug.WriteLine(String.Format("\n\nReceived '{1}', response from {0}.\n", RemoteIPEndPoint.Address.ToString(), data));

                                // Parse for valid responses
                                if (isValidWaioResponse(data))
                                {
                                    // Here the LOCATION host only acts as a filter: packets
                                    // without LOCATION are skipped, and the event reports the
                                    // sender's address instead.
                                    string host = parseMcastResponse(data);
                                    if (host != null)
                                    {
                                        ReceivedNotifyEvent(RemoteIPEndPoint.Address.ToString(), DISCO_MCAST, data);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("\n\nException:" + ex.ToString());
                        break;
                    }
                    startTime = unixTime();
                    Thread.Sleep(10);
                }
                Debug.WriteLine("\n\nDiscoverHostsMulticastReceive Response timed out!");

                // Close the socket
                if (discover != null)
                {
                    discover.Close();
                }
            }));
        }

        /// <summary>
        /// Send out request for discovery over socket broadcast
        /// </summary>
        /// <param name="port"></param>
        public void DiscoverHostsBroadcast(int port = DISCO_BROAD_PORT)
        {
            String localIP = LocalIPAddress();

            // Kick discovery thread off to background (results pushed via callback)
            ThreadPool.QueueUserWorkItem(new WaitCallback((tCB) =>
            {
                // Listener bound to the local IPv4 address and the broadcast port. ReuseAddress
                // comes before Bind so the sender socket below can bind the same address and port.
                UdpClient discover = new UdpClient();
                try
                {
                    discover.ExclusiveAddressUse = false;
                    discover.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    discover.Client.Bind(new IPEndPoint(IPAddress.Parse(localIP), port));
                }
                catch (Exception ex)
                {
                    Debug.Write("Failed to setup socket for broadcast!\n\n" + ex);
                    discover.Close();
                    return;
                }
                discover.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, DISCO_TIMEOUT_MS);
                discover.Client.ReceiveTimeout = DISCO_TIMEOUT_MS;

                // A placeholder endpoint; Receive overwrites it with each sender's endpoint.
                IPEndPoint RemoteIPEndPoint = new IPEndPoint(IPAddress.Parse(localIP), 0);
                Debug.WriteLine("Listening on " + localIP + ".");
                int startTime = unixTime();
                int timeExpired = getEndTime();
                while (startTime < timeExpired)
                {
                    try
                    {
                        // Process only if data is in buffer
                        if (discover.Available > 0)
                        {
                            Debug.Write("\nWaiting for responses...\n");

                            // Blocking receive - So ensure data is available
                            byte[] bytes = discover.Receive(ref RemoteIPEndPoint);

                            // Parse received data
                            var data = Encoding.ASCII.GetString(bytes).TrimEnd(new char[] { '\0' }).Trim();
                            // The sender below binds localIP, so echoes of our own broadcast are
                            // filtered out here.
                            if (!localIP.Equals(RemoteIPEndPoint.Address.ToString()))
                            {
                                // There is no content check on this path: every non-local packet
                                // is reported with its raw trimmed text.
                                Debug.WriteLine(String.Format("\n\nReceived '{1}', response from {0}.\n", RemoteIPEndPoint.Address.ToString(), data));
                                // WIP Broadcasts with WAIO responses are the signal for an existing WIP.
                                ReceivedNotifyEvent(RemoteIPEndPoint.Address.ToString(), DISCO_BCAST, data);
                            }
                            else
                            {
                                Debug.WriteLine(String.Format("\n\nReceived '{1}' from localhost ({0}), response ignored.\n\n", RemoteIPEndPoint.Address.ToString(), data));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("\n\nException:" + ex.ToString());
                        break;
                    }
                    startTime = unixTime();
                    Thread.Sleep(10);
                }
                Debug.WriteLine("\n\nDiscoverBroadcast Response timed out!");

                // Close the socket
                discover.Close();
            }));

            // Wait to start sending request to avoid timing issue
            Thread.Sleep(100);

            // Send out request for discovery over socket broadcast
            try
            {
                IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, port);
                Debug.WriteLine("Sending: " + DISCO_BROAD_REQUEST);

                using (UdpClient discover = new UdpClient())
                {
                    discover.ExclusiveAddressUse = false;
                    discover.EnableBroadcast = true;
                    discover.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    discover.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    // Binding the sender to the same local address and port makes replies addressed to
                    // the request's source arrive at the listener.
                    discover.Client.Bind(new IPEndPoint(IPAddress.Parse(localIP), port));

                    Byte[] sendData = Encoding.ASCII.GetBytes(DISCO_BROAD_REQUEST);
                    discover.Send(sendData, sendData.Length, ep);
                }

            }
            catch (Exception ex)
            {
                Debug.Write(ex);
            }
        }

        /// <summary>
        /// Search for Dns Entry of WIP on Network
        /// </summary>
        /// <param name="includeSearchDomain"></param>
        public void DiscoverHostsDns(bool includeSearchDomain = true)
        {
            // Reset here, before any lookup starts, because MultiHostDnsLookup waits on this
            // counter and does not reset it itself.
            DnsLookupsCompleted = 0;

            List<string> hosts = new List<string>(MAX_DNS_LOOKUPS);
            hosts.Add(DISCO_DNS_PREFIX);    // Basic address - dhcp allowed to assign latency clash resolution : WIP-00001.domain.com
            
            // WIP hardcoded searches for 4 addresses
            for (var i = 1; i <= MAX_DNS_LOOKUPS; i++)
            {
                // Builds names like cydero-3, then cydero-3.<suffix> when a search suffix is
                // known. The bare prefix entry added above never gets a suffix.
                string host = String.Format("{0}-{1:d}", DISCO_DNS_PREFIX, i);
                if (includeSearchDomain)
                {
                    // The suffix is cached in DnsSuffix, so once one has been found later
                    // iterations skip the interface scan.
                    string domain = GetDnsSearchSuffix();
                    if (domain != null)
                    {
                        host += "." + domain;
                    }
                }

                Debug.WriteLine(String.Format("\nLooking Up: {0}", host));
                hosts.Add(host);
            }

            // Kick discovery thread off to background (results pushed via callback)
            ThreadPool.QueueUserWorkItem(new WaitCallback((tCB) =>
            {
                // Blocks this worker, not the caller, until the lookup callbacks have counted in.
                List<IPAddress> addresses = MultiHostDnsLookup(hosts);
                // Taking the list's lock keeps callbacks, which lock the same list, from changing
                // it while it is enumerated.
                lock (addresses)
                {
                    // Mark responses as from domain search or default names
                    int discoValue = (includeSearchDomain) ? DISCO_DNSSRC : DISCO_DNSNAME;
                    foreach (IPAddress address in addresses)
                    {
                        ReceivedNotifyEvent(address.ToString(), discoValue, null);
                    }
                }
            }));
        }


        /// <summary>
        /// Starts one asynchronous lookup per name, all sharing the result list as both state and
        /// lock object. It then waits on that list until DnsLookupsCompleted reaches the number of
        /// names. Callers must reset the counter first, as DiscoverHostsDns does.
        /// </summary>
        public List<IPAddress> MultiHostDnsLookup(List<string> hosts)
        {
            List<IPAddress> addresses = new List<IPAddress>();
            foreach (string host in hosts)
            {
                Dns.BeginGetHostAddresses(host, new AsyncCallback(GetHostAddressesCallback), addresses);
            }

            lock (addresses)    // Wait to get lock on async thread after we have spawned the search
            {
                // Monitor.Wait releases the lock while waiting and takes it back on waking. The
                // while re-check covers wakeups from callbacks that leave the count below the
                // limit.
                while (DnsLookupsCompleted < hosts.Count)
                {
                    Monitor.Wait(addresses);
                }
            }

            return addresses;
        }

        /// <summary>
        /// Returns the first non-empty DNS suffix among Ethernet and Wi-Fi adapters, in the order
        /// the system lists them, or null if none has one.
        /// </summary>
        public string GetDnsSearchSuffix()
        {
            if (DnsSuffix == null)
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface nic in nics)
                {
                    // Filter out non-ethernet interface
                    if ((nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                         nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                         nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit ||
                         nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
                         nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT) ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
                    {
                        IPInterfaceProperties ipp = nic.GetIPProperties();
                        // An empty suffix counts as none, so the scan moves on to the next
                        // adapter.
                        if (ipp.DnsSuffix != null && !ipp.DnsSuffix.Equals(""))
                        {
                            DnsSuffix = ipp.DnsSuffix;
                            Debug.WriteLine(String.Format("Found Dns suffix: {0}", DnsSuffix));
                            break;
                        }
                    }
                }
            }
            return DnsSuffix;
        }


        /// <summary>
        /// Get current unix time, seconds.
        /// </summary>
        /// <returns></returns>
        public static int unixTime()
        {
            TimeSpan t = (DateTime.UtcNow - new DateTime(1970, 1, 1));
            // Whole seconds since the Unix epoch, truncated by the cast. All deadlines in this
            // class therefore have one-second resolution.
            return (int)t.TotalSeconds;
        }

        /// <summary>
        /// Get unix time that is timeoutMS in the future (used to exit receive listeners).
        /// </summary>
        /// <param name="timeoutMS"></param>
        /// <returns></returns>
        public static int getEndTime(int timeoutMS = DISCO_TIMEOUT_MS)
        {
            // Integer division makes 2400 / 1000 equal 2; adding one gives an end 3 s ahead. A
            // timeoutMS below 1000 still gives 1 s.
            return unixTime() + (timeoutMS / 1000) + 1; // Wait an extra second for late stragglers, not expected in SSDP
        }

        /// <summary>
        /// Get unix time in ms.
        /// </summary>
        /// <returns></returns>
        public static long unixTimeMs()
        {
            // Built from whole seconds, so the result is always a multiple of 1000.
            return 1000L * unixTime();
        }

        /// <summary>
        /// Determine the preferred IP address for the local host
        /// </summary>
        /// <returns></returns>
        public static string LocalIPAddress()
        {
            IPHostEntry host;
            string localIP = "";
            // Resolves the machine's own name and takes the first IPv4 entry. If there is none,
            // the empty string is returned and never matches a sender address.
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
        /// Runs on a thread-pool thread once per lookup. On every path (success, name not found, or
        /// other error) it increments DnsLookupsCompleted under the list's lock and pulses, so the
        /// waiting MultiHostDnsLookup advances once per finished lookup.
        /// </summary>
        private void GetHostAddressesCallback(IAsyncResult result)
        {
            List<IPAddress> addresses = (List<IPAddress>)result.AsyncState;
            try
            {
                IPAddress[] allAddress = Dns.EndGetHostAddresses(result);

                // Only the first IPv4 address is kept. A name that resolves only to IPv6 is
                // counted as completed but adds nothing to the list.
                IPAddress discoveredAddress = null;
                foreach (IPAddress address in allAddress)
                {
                    // Break out of loop after first successful IPv4 address
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        discoveredAddress = address;
                        break;
                    }
                }
                lock (addresses)
                {
                    Debug.WriteLine(String.Format("Discovered IP via Dns: {0}", discoveredAddress));
                    if (discoveredAddress != null)
                    {
                        addresses.Add(discoveredAddress);
                    }
                    DnsLookupsCompleted++;
                    Monitor.PulseAll(addresses);
                }
            }
            catch (SocketException)
            {
                // Occurs when no hostname is found - Generally don't want to exit on this
                // Only want to return dns error when *all* lookups fail
                lock (addresses)
                {
                    DnsLookupsCompleted++;
                    Monitor.PulseAll(addresses);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message, "ERROR");
                lock (addresses)
                {
                    DnsLookupsCompleted++;
                    Monitor.PulseAll(addresses);
                }
            }

        }

        private static string parseMcastResponse(string response)
        {
            string host = null;

            // Trim value from LOCATION tag in response
            int start = response.IndexOf("LOCATION:");
            if (start >= 0)
            {
                string startStr = response.Substring(start);
                string[] locationParts = startStr.Split(new char[] { '/' });
                if (locationParts.Length > 2)
                {
                    host = locationParts[2].Split(new char[] { ':' })[0];
                }
            }
            return host;
        }

        /// <summary>
        /// A case-sensitive substring test: text with only "WAIO" in upper case does not match.
        /// </summary>
        private static bool isValidWaioResponse(string response)
        {
            // We have a valid response if it has waio in it
            return (-1 != response.IndexOf("waio"));
        }

    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CydeRo.Discovery;
using CydeRoDevice;
using Xunit;

// The device's ports are fixed and JSON keeps its results in static fields, so nothing runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardeLor.Tests
{
    /// <summary>
    /// Runs inside stubs/lan, where the device stand-in answers from 127.0.0.2.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// Starts a discovery on a fresh SSDP, as the window does, and returns the first report.
        /// </summary>
        private static Tuple<string, int> FirstReport(Action<SSDP> discover)
        {
            SSDP ssdp = new SSDP();
            TaskCompletionSource<Tuple<string, int>> report = new TaskCompletionSource<Tuple<string, int>>();
            // TrySetResult keeps the first report; any later one leaves the result as it is.
            ssdp.ReceivedNotifyEvent += (ip, flag, message) => report.TrySetResult(Tuple.Create(ip, flag));
            using (new Device())
            {
                discover(ssdp);
                Assert.True(report.Task.Wait(5000), "no report");
            }
            // The discovery's socket stays open for its whole window; the next test may bind the same port.
            Thread.Sleep(SSDP.DISCO_TIMEOUT_MS + 1000);
            // The result was set while the device ran, so reading it after disposal does not
            // block.
            return report.Task.Result;
        }

        [Theory]
        [InlineData(1900)]
        [InlineData(1901)]
        public void MSearchFindsDevice(int port)
        {
            Assert.Equal(Tuple.Create("127.0.0.2", SSDP.DISCO_MSEARCH), FirstReport(ssdp => ssdp.DiscoverHosts(port)));
        }

        [Fact]
        public void MSearchReplyGivesLocationHostWithoutPortPastABadReply()
        {
            SSDP ssdp = new SSDP();
            TaskCompletionSource<Tuple<string, int>> report = new TaskCompletionSource<Tuple<string, int>>();
            ssdp.ReceivedNotifyEvent += (ip, flag, message) => report.TrySetResult(Tuple.Create(ip, flag));
            ssdp.DiscoverHosts(1900);
            // Gives the discovery time to be listening before the fake replies are sent to its
            // UdpPort.
            Thread.Sleep(200);
            using (UdpClient unit = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 0)))
            {
                // Had the first, unusable LOCATION produced any report, TrySetResult would keep it
                // and the check below would fail, so this shows it is passed over.
                foreach (string reply in new[] { "LOCATION: none", "LOCATION: http://127.0.0.3:8080/description.json" })
                {
                    byte[] data = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nST: waio\r\n" + reply + "\r\n\r\n");
                    unit.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, ssdp.UdpPort));
                }
                Assert.True(report.Task.Wait(5000), "no report");
            }
            Thread.Sleep(SSDP.DISCO_TIMEOUT_MS + 1000);
            Assert.Equal(Tuple.Create("127.0.0.3", SSDP.DISCO_MSEARCH), report.Task.Result);
        }

        [Fact]
        public void MulticastNotifyFindsDevice()
        {
            // This mode only listens, so the report comes from the device's timed NOTIFY, not from
            // a request.
            Assert.Equal(Tuple.Create("127.0.0.2", SSDP.DISCO_MCAST), FirstReport(ssdp => ssdp.DiscoverHostsMulticastReceive(1900)));
        }

        [Theory]
        [InlineData(30981)]
        [InlineData(30982)]
        public void BroadcastFindsDevice(int port)
        {
            Assert.Equal(Tuple.Create("127.0.0.2", SSDP.DISCO_BCAST), FirstReport(ssdp => ssdp.DiscoverHostsBroadcast(port)));
        }

        [Fact]
        public void BroadcastPortInUseLeavesTheProgramRunning()
        {
            // Holding 30983 on the local address makes the first discovery fail to bind; 30983 is
            // none of the device's ports.
            using (new UdpClient(new IPEndPoint(IPAddress.Parse(SSDP.LocalIPAddress()), 30983)))
            {
                new SSDP().DiscoverHostsBroadcast(30983);
                Thread.Sleep(500);
            }
            // A later discovery still getting its report shows the failed bind did not end the
            // process.
            Assert.Equal(Tuple.Create("127.0.0.2", SSDP.DISCO_BCAST), FirstReport(ssdp => ssdp.DiscoverHostsBroadcast(30981)));
        }

        [Theory]
        [InlineData(false, SSDP.DISCO_DNSNAME)]
        [InlineData(true, SSDP.DISCO_DNSSRC)]
        public void DnsNamesFindDevice(bool includeSearchDomain, int flag)
        {
            // stubs/lan has only lo, which GetDnsSearchSuffix passes over: the names stay unqualified.
            Assert.Null(new SSDP().GetDnsSearchSuffix());
            Assert.Equal(Tuple.Create("127.0.0.2", flag), FirstReport(ssdp => ssdp.DiscoverHostsDns(includeSearchDomain)));
        }

        [Fact]
        public void DnsWaitsForTheSlowestName()
        {
            // A name server on 127.0.0.1: cydero-4 is 127.0.0.4, a second late; other names don't exist.
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53)))
            {
                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            IPEndPoint from = null;
                            byte[] query = server.Receive(ref from);
                            // The DNS header takes 12 bytes; the loop steps over the
                            // length-prefixed labels to the zero byte that ends the name.
                            int end = 12;
                            while (query[end] != 0) end += query[end] + 1;
                            bool late = Encoding.ASCII.GetString(query, 13, query[12]) == "cydero-4";
                            // Copies the question up to its end: the zero byte plus the four bytes
                            // of type and class.
                            List<byte> answer = query.Take(end + 5).ToList();
                            answer[2] = 0x81;
                            // Only cydero-4 gets a no-error answer; every other name is answered
                            // as not existing.
                            answer[3] = (byte)(late ? 0x80 : 0x83);
                            answer[10] = answer[11] = 0;
                            // The low byte of the query type being 1 asks for an IPv4 address;
                            // other types of cydero-4 get an empty answer.
                            if (late && query[end + 2] == 1)
                            {
                                answer[7] = 1;
                                answer.AddRange(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 4 });
                            }
                            // Sending from a delayed continuation keeps the loop free to answer
                            // other names while cydero-4's reply waits a second.
                            Task.Delay(late ? 1000 : 0).ContinueWith(t => server.Send(answer.ToArray(), answer.Count, from));
                        }
                    }
                    catch (ObjectDisposedException) { }
                    catch (SocketException) { }
                });

                SSDP ssdp = new SSDP();
                TaskCompletionSource<bool> slowest = new TaskCompletionSource<bool>();
                // Reports for other addresses are ignored, so passing shows the discovery still
                // listens a second after the quick not-found answers.
                ssdp.ReceivedNotifyEvent += (ip, flag, message) => { if (ip == "127.0.0.4") slowest.TrySetResult(true); };
                ssdp.DiscoverHostsDns(false);
                Assert.True(slowest.Task.Wait(5000), "cydero-4 not reported");
            }
        }

        [Fact]
        public void DescriptionGivesSerialChannelAndUsers()
        {
            using (new Device("--serial", "WAIO0042", "--channel", "5", "--users", "1,0,3"))
            {
                Dictionary<string, int> map = JSON.getCyreviaJson(HTTP.requestCyreviaJson("127.0.0.2", "/description.json", 4000).Result).Result;

                Assert.Equal("WAIO0042", map.Keys.First());
                Assert.Equal(5, map.Values.First());
                // The users 1, 0 and 3 sum to the expected 4.
                Assert.Equal(4, map["totalUsers"]);
            }
        }

        [Fact]
        public void MissingDeviceOrPathFaultsTheRequest()
        {
            Assert.Throws<AggregateException>(() => HTTP.requestCyreviaJson("127.0.0.2", "/description.json", 4000).Result);
            using (new Device())
            {
                Assert.Throws<AggregateException>(() => HTTP.requestCyreviaJson("127.0.0.2", "/other.json", 4000).Result);
            }
        }
    }
}

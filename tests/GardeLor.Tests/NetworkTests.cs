using System;
using System.Collections.Generic;
using System.Linq;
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
            ssdp.ReceivedNotifyEvent += (ip, flag, message) => report.TrySetResult(Tuple.Create(ip, flag));
            using (new Device())
            {
                discover(ssdp);
                Assert.True(report.Task.Wait(5000), "no report");
            }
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
        public void MulticastNotifyFindsDevice()
        {
            Assert.Equal(Tuple.Create("127.0.0.2", SSDP.DISCO_MCAST), FirstReport(ssdp => ssdp.DiscoverHostsMulticastReceive(1900)));
        }

        [Theory]
        [InlineData(30981)]
        [InlineData(30982)]
        public void BroadcastFindsDevice(int port)
        {
            Assert.Equal(Tuple.Create("127.0.0.2", SSDP.DISCO_BCAST), FirstReport(ssdp => ssdp.DiscoverHostsBroadcast(port)));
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
        public void DescriptionGivesSerialChannelAndUsers()
        {
            using (new Device("--serial", "WAIO0042", "--channel", "5", "--users", "1,0,3"))
            {
                Dictionary<string, int> map = JSON.getCyreviaJson(HTTP.requestCyreviaJson("127.0.0.2", "/description.json", 4000).Result).Result;

                Assert.Equal("WAIO0042", map.Keys.First());
                Assert.Equal(5, map.Values.First());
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

using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GardeLor.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ReportGivesSerialChannelUsersModeAndDiscoveryList()
        {
            string json = "{\"config\": {\"waioSerialNumber\": \"WAIO0003\", \"waioBaseChannel\": \"7\", \"waioMode\": \"mono\","
                + " \"waioUsers\": {\"0\": \"2\", \"3\": \"1\", \"15\": \"4\"}, \"discoverylist\": [\"127.0.0.5\", \"127.0.0.5\", \"127.0.0.6\"]}}";

            Dictionary<string, int> map = JSON.getCyreviaJson(json).Result;

            Assert.Equal("WAIO0003", map.Keys.First());
            Assert.Equal(7, map.Values.First());
            Assert.Equal(7, map["totalUsers"]);
            Assert.Equal(1, JSON.AudioMode);
            Assert.Equal(1, JSON.extDnsIps.Count(ip => ip == "127.0.0.5"));
            Assert.Contains("127.0.0.6", JSON.extDnsIps);
        }

        [Fact]
        public void BrokenReportFallsBackToTextSearch()
        {
            // Truncated JSON: the reader throws, the text search still finds serial and channel.
            string json = "{\"config\": {\"waioSerialNumber\": \"WAIO0004\", \"waioBaseChannel\": \"12\", \"waioMode\": \"stereo\", \"waioUsers\": {";

            Dictionary<string, int> map = JSON.getCyreviaJson(json).Result;

            Assert.Equal(new Dictionary<string, int> { { "WAIO0004", 12 } }, map);
            Assert.Equal(2, JSON.AudioMode);
        }

        [Fact]
        public void ReportWithoutUsersFallsBackAndChannelWithoutNumberIsMinusOne()
        {
            // A channel that is no number throws after the read; the text search then gives -1.
            string json = "{\"config\": {\"waioSerialNumber\": \"WAIO0005\", \"waioBaseChannel\": \"x\"}}";

            Dictionary<string, int> map = JSON.getCyreviaJson(json).Result;

            Assert.Equal(new Dictionary<string, int> { { "WAIO0005", -1 } }, map);
        }

        [Fact]
        public void ReportWithoutSerialGivesNull()
        {
            Assert.Null(JSON.getCyreviaJson("{\"config\": {\"waioBaseChannel\": \"1\"}}").Result);
        }

        [Fact]
        public void EntriesAreTheSameUnitByAddress()
        {
            CyreviaEntry stored = new CyreviaEntry { IPAddress = "127.0.0.2", SerialNumber = "WAIO0003", DiscoveryFlags = 2 };
            CyreviaEntry again = new CyreviaEntry { IPAddress = "127.0.0.2", DiscoveryFlags = 1, AlternativeDisco = true };
            CyreviaEntry other = new CyreviaEntry { IPAddress = "127.0.0.3", SerialNumber = "WAIO0003" };
            CyreviaEntry[] items = { other, stored };

            Assert.Equal(1, System.Array.IndexOf(items, again));
            Assert.DoesNotContain(new CyreviaEntry { IPAddress = "127.0.0.4" }, items);
        }
    }
}

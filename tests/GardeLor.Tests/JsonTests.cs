/*
 * Checks, with literal report strings and no network, what JSON.getCyreviaJson returns: a map
 * whose first key is the unit's serial with its base channel as value, plus totalUsers when the
 * report parses, and null when no serial turns up. It also checks the static AudioMode and
 * extDnsIps a parse leaves on JSON, which is why tests must not run alongside each other, and
 * CyreviaEntry's equality by address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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

            // Comparing the whole map also expects no totalUsers entry from the fallback, while
            // AudioMode still becomes 2 for stereo.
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
            // A unit seen before must not lend its serial to a later reply.
            JSON.getCyreviaJson("{\"config\": {\"waioSerialNumber\": \"WAIO0006\", \"waioBaseChannel\": \"1\", \"waioUsers\": {}}}").Wait();
            // No JSON and no serial: the text search finds none.
            Assert.Null(JSON.getCyreviaJson("Service Unavailable").Result);
            // Both cases are expected to give null, not an empty map.
            Assert.Null(JSON.getCyreviaJson("{\"config\": {\"waioBaseChannel\": \"1\"}}").Result);
        }

        [Fact]
        public void OverlappingReportsKeepTheirOwnSerials()
        {
            // On one thread both parses run before either result is read back.
            TaskScheduler oneThread = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
            // The exclusive scheduler runs one task at a time, so both calls are made before any
            // continuation they queue there can run, letting the two parses overlap.
            Task<Dictionary<string, int>>[] parses = Task.Factory.StartNew(() => new[] { "WAIO0007", "WAIO0008" }.Select(sn => JSON.getCyreviaJson(
                "{\"config\": {\"waioSerialNumber\": \"" + sn + "\", \"waioBaseChannel\": \"1\", \"waioUsers\": {}}}")).ToArray(),
                CancellationToken.None, TaskCreationOptions.None, oneThread).Result;

            Assert.Equal("WAIO0007", parses[0].Result.Keys.First());
            Assert.Equal("WAIO0008", parses[1].Result.Keys.First());
        }

        [Fact]
        public void EntriesAreTheSameUnitByAddress()
        {
            CyreviaEntry stored = new CyreviaEntry { IPAddress = "127.0.0.2", SerialNumber = "WAIO0003", DiscoveryFlags = 2 };
            CyreviaEntry again = new CyreviaEntry { IPAddress = "127.0.0.2", DiscoveryFlags = 1, AlternativeDisco = true };
            CyreviaEntry other = new CyreviaEntry { IPAddress = "127.0.0.3", SerialNumber = "WAIO0003" };
            CyreviaEntry[] items = { other, stored };

            // again differs in serial, flags and AlternativeDisco yet matches stored at index 1 by
            // address alone, while other shares stored's serial and does not match.
            Assert.Equal(1, System.Array.IndexOf(items, again));
            Assert.DoesNotContain(new CyreviaEntry { IPAddress = "127.0.0.4" }, items);
        }
    }
}

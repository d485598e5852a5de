/*
 * Covers the update check against a local HttpListener, the version and once-a-day rules, and the
 * choice of network adapter and its broadcast address. Fetch starts the client request before
 * waiting on GetContextAsync, then answers with one scripted status and body. Each call therefore
 * pairs one request with one reply, in order.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using cyteRa.Core;
using Xunit;

namespace cyteRa.Tests
{
    public class NetworkTests
    {
        [Fact]
        public async Task UpdateCheckReadsTheFeedAndGivesNullForMalformedOrFailedOnes()
        {
            var listener = new HttpListener();
            int port = LanServiceTests.FreePort();
            string url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(url);
            listener.Start();
            var version = new Version(1, 0, 0);
            try
            {
                // A leading v is accepted and the rest parsed into a three-part Version.
                Assert.Equal(new Version(1, 2, 3), (await Fetch(listener, url, version, 200, "{\"schema\":1,\"latest\":{\"version\":\"v1.2.3\"}}")).Latest);
                // A valid feed with no latest entry gives a feed whose Latest is null, unlike the
                // cases below, which give null for the whole feed.
                Assert.Null((await Fetch(listener, url, version, 200, "{\"schema\":1,\"latest\":null}")).Latest);
                // An unparsable version, truncated JSON, an unknown schema and a non-200 status
                // must all make FetchAsync return null rather than throw.
                Assert.Null(await Fetch(listener, url, version, 200, "{\"schema\":1,\"latest\":{\"version\":\"<html>\"}}"));
                Assert.Null(await Fetch(listener, url, version, 200, "{\"schema\":"));
                Assert.Null(await Fetch(listener, url, version, 200, "{\"schema\":2}"));
                Assert.Null(await Fetch(listener, url, version, 404, "{\"schema\":1}"));
            }
            finally
            {
                listener.Close();
            }
        }

        static async Task<UpdateFeed> Fetch(HttpListener listener, string url, Version current, int status, string body)
        {
            Task<UpdateFeed> fetch = UpdateCheck.FetchAsync(url, current, TimeSpan.FromSeconds(5));
            HttpListenerContext context = await listener.GetContextAsync();
            // The request's User-Agent is built from the current version.
            Assert.Equal("cyteRa/1.0.0", context.Request.UserAgent);
            context.Response.StatusCode = status;
            byte[] content = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(content, 0, content.Length);
            // Closing the response ends the body, so the client's read can complete.
            context.Response.Close();
            return await fetch;
        }

        [Fact]
        public void UpdateRulesForVersionsAndTheDailyCheck()
        {
            // Too few parts and too many parts both give null.
            Assert.Null(UpdateCheck.ParseVersion("1"));
            Assert.Null(UpdateCheck.ParseVersion("1.2.3.4.5"));
            Assert.True(UpdateCheck.IsNewer(new Version(1, 0, 1), new Version(1, 0)));
            Assert.False(UpdateCheck.IsNewer(new Version(1, 0, 0, 0), new Version(1, 0)));
            var now = new DateTime(2026, 12, 16, 12, 0, 0, DateTimeKind.Utc);
            // 23 hours ago isn't due but a full day is; a time in the future and unparsable text
            // both count as due, so a damaged value never stops the check.
            Assert.False(UpdateCheck.IsDue(UpdateCheck.FormatTime(now.AddHours(-23)), now));
            Assert.True(UpdateCheck.IsDue(UpdateCheck.FormatTime(now.AddDays(-1)), now));
            Assert.True(UpdateCheck.IsDue(UpdateCheck.FormatTime(now.AddHours(1)), now));
            Assert.True(UpdateCheck.IsDue("yesterday", now));
        }

        [Fact]
        public void AdapterChoiceKeepsTheUsersPickAndOtherwiseTakesTheBest()
        {
            var vpn = new AddressCandidate(IPAddress.Parse("10.8.0.2"), true, true, 1000, "vpn");
            var lan = new AddressCandidate(IPAddress.Parse("192.168.1.20"), true, false, 100, "eth0");
            var fast = new AddressCandidate(IPAddress.Parse("192.168.1.21"), true, false, 1000, "eth1");
            var linkLocal = new AddressCandidate(IPAddress.Parse("169.254.3.4"), true, false, 10000, "auto");
            var candidates = new[] { linkLocal, vpn, lan, fast };

            // PickBest passes over the link-local and VPN addresses despite their speed and takes
            // the faster of the two LAN adapters.
            Assert.Same(fast, LocalNetwork.PickBest(candidates));
            // A saved pick that matches a candidate wins, even the VPN; a pick matching none falls
            // back to PickBest.
            Assert.Same(vpn, LocalNetwork.Choose(candidates, "10.8.0.2"));
            Assert.Same(fast, LocalNetwork.Choose(candidates, "192.168.9.9"));
            // With only a link-local address there is no pick at all.
            Assert.Null(LocalNetwork.PickBest(new[] { linkLocal }));
            Assert.Equal("192.168.1.255", lan.Broadcast.ToString());
            Assert.Equal("10.255.255.255", LocalNetwork.DirectedBroadcast(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("255.0.0.0")).ToString());
        }
    }
}

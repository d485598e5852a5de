/*
 * Runs LanService on loopback with port 0, so the OS picks a free port, then drives PlayerCheck
 * and ProfileSync against it over real sockets. The ID check must answer available, or in use with
 * the owner's nickname and address, or unknown when nothing answers or the host is empty. Sync
 * must push only the player's own files and pull them into a second store. It must also back up
 * any local file it overwrites and report a missing service as not available, without an error.
 * FreePort is also used by NetworkTests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using bgt5lms;
using cyteRa.Core;
using Xunit;

namespace cyteRa.Tests
{
    /// <summary>The ID check and the sync against the stand-in LAN service on 127.0.0.1.</summary>
    public class LanServiceTests
    {
        /// <summary>
        /// Each check and sync gets this limit, so a failed connection can't stall the test.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

        [Fact]
        public async Task CheckIdAnswersAvailableInUseOrUnknown()
        {
            using var temp = new TempFolder();
            // Each player line is tab separated: ID, nickname, address.
            string players = temp.File("players.txt", "2033333333\tTaken One\t192.0.2.33\n");
            using var service = new LanService(new IPEndPoint(IPAddress.Loopback, 0), temp.Path, players);

            Assert.Equal(PlayerCheckStatus.Available, (await PlayerCheck.CheckAsync("127.0.0.1", service.Port, 2011111111, Timeout)).Status);
            // Spaces around the host must be tolerated.
            PlayerCheckResult taken = await PlayerCheck.CheckAsync(" 127.0.0.1 ", service.Port, 2033333333, Timeout);
            Assert.Equal((PlayerCheckStatus.InUse, "Taken One", "192.0.2.33"), (taken.Status, taken.OwnerNickname, taken.OwnerAddress));

            // This port was free a moment ago and nothing listens on it, so the connection fails
            // and the answer must be Unknown rather than Available.
            int closedPort = FreePort();
            Assert.Equal(PlayerCheckStatus.Unknown, (await PlayerCheck.CheckAsync("127.0.0.1", closedPort, 1, Timeout)).Status);
            // An empty host also gives Unknown instead of an exception.
            Assert.Equal(PlayerCheckStatus.Unknown, (await PlayerCheck.CheckAsync("", service.Port, 1, Timeout)).Status);
        }

        [Fact]
        public async Task PushedFilesArePulledIntoAnotherProfileFolderAndChangedOnesBackedUp()
        {
            using var temp = new TempFolder();
            using var service = new LanService(new IPEndPoint(IPAddress.Loopback, 0), Path.Combine(temp.Path, "host"), null);
            var first = new ProfileStore(Path.Combine(temp.Path, "pc1"));
            var second = new ProfileStore(Path.Combine(temp.Path, "pc2"));
            const int id = 2011111111;
            temp.File("pc1/profiles/2011111111/data/stats_2011111111", "stats v1");
            temp.File("pc1/profiles/2011111111/public/2011111111_1", "card");
            // The name carries another player's ID, so the push must leave it out; Sent counts two
            // files, not three.
            temp.File("pc1/profiles/2011111111/data/stats_2022222222", "not this player's");
            // The second store already holds an older copy, which the pull must move into a backup
            // before replacing it.
            temp.File("pc2/profiles/2011111111/data/stats_2011111111", "old stats");

            SyncReport pushed = await ProfileSync.PushAndPullAsync("127.0.0.1", service.Port, first, id, Timeout);
            Assert.True(pushed.Succeeded);
            // The pull half of this call receives nothing.
            Assert.Equal((2, 0), (pushed.Sent, pushed.Received));

            SyncReport pulled = await ProfileSync.PullAsync("127.0.0.1", service.Port, second, id, Timeout);
            Assert.Equal((0, 2), (pulled.Sent, pulled.Received));
            string profile = second.GetProfileDirectory(id);
            Assert.Equal("stats v1", File.ReadAllText(Path.Combine(profile, "data", "stats_2011111111")));
            Assert.Equal("card", File.ReadAllText(Path.Combine(profile, "public", "2011111111_1")));
            // Exactly one backup folder is made, mirroring the data and public layout.
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(profile, "backups")));
            Assert.Equal("old stats", File.ReadAllText(Path.Combine(backup, "data", "stats_2011111111")));

            SyncReport again = await ProfileSync.PullAsync("127.0.0.1", service.Port, second, id, Timeout);
            // A second pull finds the files unchanged and receives nothing.
            Assert.Equal(0, again.Received);
        }

        [Fact]
        public async Task SyncWithoutAServiceIsNotAvailable()
        {
            using var temp = new TempFolder();
            SyncReport report = await ProfileSync.PullAsync("127.0.0.1", FreePort(), new ProfileStore(temp.Path), 1, Timeout);
            // With no listener, neither Available nor Succeeded is set, and an unreachable service
            // doesn't count as an Error.
            Assert.False(report.Available || report.Succeeded);
            Assert.Null(report.Error);
        }

        /// <summary>
        /// Binds port 0 so the OS assigns a free port, reads that port and releases it; afterwards
        /// the port is closed unless something else takes it.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

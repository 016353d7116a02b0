using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using KnoxActiv.Stubs;
using Xunit;

namespace KnoxActiv.Tests
{
    public sealed class LeaderboardRelayTests : IDisposable
    {
        private readonly TestFolder home = new TestFolder();
        private readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
        private readonly int port;

        public LeaderboardRelayTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            home.File("leaderboard-url.txt", "http://localhost:" + port + "/");
        }

        public void Dispose() { home.Dispose(); }

        private static string Report(string id, string protocol = "ti2-run-v1")
        {
            return "{\"protocol\":\"" + protocol + "\",\"run_id\":\"" + id + "\",\"score\":1250}";
        }

        private string Outbox(string file) { return Path.Combine(home.Path, "leaderboard-outbox", file); }

        private string Page()
        {
            using (var client = new WebClient()) return client.DownloadString("http://localhost:" + port + "/");
        }

        private static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void AReportInTheGameOutputIsSentToTheSite()
        {
            using (new LeaderboardSite(port))
            {
                new LeaderboardRelay(home.Path, log.Enqueue).Capture("LOG  : General     , 1765> [TI2_RUN_RESULT] " + Report("run-2026-12-13-0001"));

                WaitFor(() => File.Exists(Outbox("run-2026-12-13-0001.json.sent")));
                Assert.False(File.Exists(Outbox("run-2026-12-13-0001.json")));
                Assert.Contains("run-2026-12-13-0001", Page());
                Assert.Contains(log, l => l.Contains("Extraction reçue par le site"));
            }
        }

        [Fact]
        public void AReportTheSiteDidNotGetIsKeptForALaterRetry()
        {
            new LeaderboardRelay(home.Path, log.Enqueue).Capture("[TI2_RUN_RESULT] " + Report("run-2026-12-13-0002"));

            WaitFor(() => log.Any(l => l.Contains("Rapport conservé pour un prochain envoi")));
            Assert.True(File.Exists(Outbox("run-2026-12-13-0002.json")));
            Assert.False(File.Exists(Outbox("run-2026-12-13-0002.json.sent")));

            using (new LeaderboardSite(port))
            {
                // The next launch's relay replays the outbox.
                new LeaderboardRelay(home.Path, log.Enqueue).Retry();

                WaitFor(() => File.Exists(Outbox("run-2026-12-13-0002.json.sent")));
                Assert.Contains("run-2026-12-13-0002", Page());
            }
        }

        [Fact]
        public void AnInvalidReportNeverReachesTheOutbox()
        {
            var relay = new LeaderboardRelay(home.Path, log.Enqueue);
            relay.Capture("[TI2_RUN_RESULT] " + Report("run-2026-12-13-0003", "ti2-run-v0"));
            relay.Capture("[TI2_RUN_RESULT] " + Report("court"));
            relay.Capture("[TI2_RUN_RESULT] " + Report("run 2026 12 13 0003"));
            relay.Capture("[TI2_RUN_RESULT] {\"protocol\":\"ti2-run-v1\",\"run_id\":2026121300030003}");
            relay.Capture("[TI2_RUN_RESULT] " + Report("run-2026-12-13-0003").Replace("}", ",\"pad\":\"" + new string('x', 16 * 1024) + "\"}"));
            relay.Capture("[TI2_RUN_RESULT] pas du json");

            Assert.False(Directory.Exists(Path.Combine(home.Path, "leaderboard-outbox")));
            Assert.Contains(log, l => l.Contains("Rapport non envoyé"));
        }

        [Fact]
        public void ARunAlreadySentIsSkipped()
        {
            home.File(Outbox("run-2026-12-13-0004.json.sent"), Report("run-2026-12-13-0004"));
            home.File(Outbox("run-2026-12-13-0005.json"), Report("run-2026-12-13-0005"));
            using (new LeaderboardSite(port))
            {
                var relay = new LeaderboardRelay(home.Path, log.Enqueue);
                relay.Retry();
                relay.Capture("[TI2_RUN_RESULT] " + Report("run-2026-12-13-0004"));

                Assert.False(File.Exists(Outbox("run-2026-12-13-0004.json")));
                WaitFor(() => File.Exists(Outbox("run-2026-12-13-0005.json.sent")));
                Assert.DoesNotContain("run-2026-12-13-0004", Page());
            }
        }

        [Fact]
        public void TheSiteAddressIsHttpsOrLocalHttp()
        {
            File.Delete(Path.Combine(home.Path, "leaderboard-url.txt"));
            Assert.Equal("https://leaderboard.example/knox-activ/", LeaderboardRelay.Website(home.Path).AbsoluteUri);

            home.File("leaderboard-url.txt", " https://scores.example/knox-activ \r\n");
            Assert.Equal("https://scores.example/knox-activ/api.php?action=submit",
                new Uri(LeaderboardRelay.Website(home.Path), "api.php?action=submit").AbsoluteUri);

            foreach (var refused in new[] { "http://scores.example/", "https://joueur:secret@scores.example/", "https://scores.example/?saison=2", "pas une adresse" })
            {
                home.File("leaderboard-url.txt", refused);
                Assert.Throws<InvalidOperationException>(() => LeaderboardRelay.Website(home.Path));
            }
        }
    }
}

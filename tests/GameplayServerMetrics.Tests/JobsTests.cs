/*
 * Integration tests that start the built server as a child process and drive it through Redis and
 * HTTP, plus in-process checks of RedisMatchmaking, CommunicationChannel and health aggregation.
 * All tests share one static Redis connection and one HttpClient that carries the bearer token.
 * Each test first deletes the keys it uses, because tests share the queue and "match" keys.
 * Parallel test runs are switched off for the same reason. ServerProcess blocks in its constructor
 * until the server prints its startup line, so HTTP calls made after construction reach a
 * listening server.
 */
using Ceen.Httpd;
using GameplayServerMetrics.Server;
using GameplayServerMetrics.Server.Matchmaking;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameplayServerMetrics.Tests
{
    public class JobsTests
    {
        /// <summary>
        /// Used both as a Redis list (ListRightPush) and as the pub/sub channel name (Publish,
        /// PUBSUB NUMSUB).
        /// </summary>
        private const string Queue = "test.match_queue";
        private static readonly string RedisUrl = Environment.GetEnvironmentVariable("REDIS_URL") ?? "localhost:6379";
        /// <summary>
        /// Connects once when the class is first used, so Redis must be reachable before any test
        /// runs.
        /// </summary>
        private static readonly IDatabase Redis = ConnectionMultiplexer.Connect(RedisUrl).GetDatabase();
        private const string Token = "test-token";
        /// <summary>
        /// Every call through Get sends this token; the unauthorized check builds a separate client
        /// to go without it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", Token) }
        };

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port, which is read back and released for
        /// the caller to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// GetAsync does not throw on 4xx or 5xx, so tests can assert 401, 417 and 503 from the
        /// returned code.
        /// </summary>
        private static async Task<(int, string)> Get(int port, string path)
        {
            var response = await Http.GetAsync($"http://localhost:{port}{path}");
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Multiline makes ^ and $ match per line, so the text "player_count 5" yields 5. A missing
        /// metric leaves the group empty, and double.Parse then throws.
        /// </summary>
        private static double Metric(string text, string name) =>
            double.Parse(Regex.Match(text, $"^{name} (\\S+)$", RegexOptions.Multiline).Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// The built program, started as a user starts it, with its environment variables.
        /// </summary>
        private sealed class ServerProcess : IDisposable
        {
            public readonly int GameplayPort = FreePort();
            public readonly int ManagementPort = FreePort();
            public readonly Process Process;
            /// <summary>
            /// Filled from the process output event and drained by WaitFor, so each line is seen by
            /// at most one WaitFor call.
            /// </summary>
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

            public ServerProcess(int gameplayDuration)
            {
                // Runs the server DLL that sits next to the test assembly, passing its settings
                // through environment variables.
                var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "GameplayServerMetrics.dll"))
                {
                    RedirectStandardOutput = true
                };
                info.Environment["REDIS_URL"] = RedisUrl;
                info.Environment["GAMEPLAY_PORT"] = GameplayPort.ToString();
                info.Environment["MANAGEMENT_PORT"] = ManagementPort.ToString();
                info.Environment["GAMEPLAY_DURATION"] = gameplayDuration.ToString();
                info.Environment["MANAGEMENT_TOKEN"] = Token;
                info.Environment["PUBLIC_IP"] = "127.0.0.2";
                Process = Process.Start(info);
                // The handler is attached before BeginOutputReadLine, so no early output line is
                // lost.
                Process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
                Process.BeginOutputReadLine();
                Assert.True(WaitFor("Server listening ..."));
            }

            /// <summary>
            /// Discards non-matching lines and gives up only after 30 seconds pass with no new
            /// line. A slow but chatty server can therefore take longer than 30 seconds in total.
            /// </summary>
            public bool WaitFor(string line)
            {
                while (_lines.TryTake(out string next, TimeSpan.FromSeconds(30)))
                {
                    if (next == line) return true;
                }
                return false;
            }

            public Task<(int, string)> Get(string path) => JobsTests.Get(ManagementPort, path);

            public void Dispose()
            {
                // The process may already have exited through shutdown or a finished game.
                if (!Process.HasExited) Process.Kill();
            }
        }

        [Fact]
        public async Task IdleServerWaitsOnTheQueueAndAnswersManagementUntilShutdown()
        {
            Redis.KeyDelete(Queue);
            using var server = new ServerProcess(60);

            // NUMSUB returns [channel, count]; index 1 is the subscriber count, so the server must
            // be the single subscriber.
            Assert.Equal(1, (long)((RedisResult[])Redis.Execute("PUBSUB", "NUMSUB", Queue))[1]);
            var (code, body) = await server.Get("/liveness-check");
            Assert.Equal(200, code);
            Assert.Equal("up", (string)JObject.Parse(body)["Details"]["Redis"]["Status"]);
            Assert.Equal(200, (await server.Get("/readiness-check")).Item1);

            var anonymous = await new HttpClient().GetAsync($"http://localhost:{server.ManagementPort}/management/queue/unsubscribe");
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
            // The status endpoint answers with the bool text "True" or "False".
            Assert.Equal("True", (await server.Get("/management/queue/status")).Item2);
            await server.Get("/management/queue/unsubscribe");
            Assert.Equal("False", (await server.Get("/management/queue/status")).Item2);
            await server.Get("/management/queue/subscribe");
            Assert.Equal("True", (await server.Get("/management/queue/status")).Item2);
            Assert.Contains("# TYPE player_count gauge", (await server.Get("/metrics")).Item2);

            // The server may exit before answering, so a failed request is ignored and the exit
            // itself is checked.
            try { await server.Get("/management/shutdown"); } catch (HttpRequestException) { }
            Assert.True(server.Process.WaitForExit(10000));
        }

        [Fact]
        public async Task PublishedGameOpensGameplayReportsStatsAndEnds()
        {
            Redis.KeyDelete(new RedisKey[] { Queue, "match" });
            using var server = new ServerProcess(20);

            // The game id travels through the list; the published message body is an arbitrary
            // "x".
            Redis.ListRightPush(Queue, "game-1");
            Redis.Publish(RedisChannel.Literal(Queue), "x");
            Assert.True(server.WaitFor(".. Done"));
            // The address stored for the game uses PUBLIC_IP from the environment, not
            // GAMEPLAY_PORT.
            Assert.Equal("127.0.0.2:5000", (string)Redis.HashGet("match", "game-1"));

            using (var client = new TcpClient("localhost", server.GameplayPort))
            {
                var data = new byte[16];
                // The gameplay socket is expected to send exactly the 16 bytes of "Gameplay
                // data...".
                client.GetStream().ReadExactly(data);
                Assert.Equal("Gameplay data...", Encoding.UTF8.GetString(data));
            }

            // While a game runs, readiness reports 503 with the current game id under Matchmaking
            // details.
            var (code, body) = await server.Get("/readiness-check");
            Assert.Equal(503, code);
            Assert.Equal("down", (string)JObject.Parse(body)["Status"]);
            Assert.Equal("game-1", (string)JObject.Parse(body)["Details"]["Matchmaking"]["Details"]["game"]);
            // Shutdown is refused with "False" during a game, and the process keeps running.
            Assert.Equal("False", (await server.Get("/management/shutdown")).Item2);
            Assert.False(server.Process.HasExited);

            Assert.True(server.WaitFor("Game statistics updating..."));
            string metrics = (await server.Get("/metrics")).Item2;
            // Players and bots together are expected to fill 8 slots.
            Assert.Equal(8, Metric(metrics, "player_count") + Metric(metrics, "bots_count"));
            Assert.True(Metric(metrics, "game_awaiting") > 0);

            // With GAMEPLAY_DURATION 20, the process is expected to end on its own with exit code
            // 0.
            Assert.True(server.Process.WaitForExit(20000));
            Assert.Equal(0, server.Process.ExitCode);
        }

        [Fact]
        public void GameQueuedBeforeRunStartsAtOnceButAnEmptyEntryIsNoGameAndAnUnpublishedGameGoesBack()
        {
            Redis.KeyDelete(new RedisKey[] { Queue, "match" });
            var found = new List<string>();

            var idle = new RedisMatchmaking(RedisUrl, MatchmakingSettings.Default);
            idle.OnGameFound += found.Add;
            // An empty entry is consumed by Run without raising OnGameFound, and the instance
            // stays subscribed.
            Redis.ListRightPush(Queue, "");
            idle.Run();
            Assert.True(idle.IsQueueSubscribed);
            idle.QueueUnsubscribe();

            var busy = new RedisMatchmaking(RedisUrl, MatchmakingSettings.Default);
            busy.OnGameFound += found.Add;
            // A game already queued is found synchronously inside Run, and the subscription is
            // dropped while busy.
            Redis.ListRightPush(Queue, "game-2");
            busy.Run();
            Assert.Equal(new[] { "game-2" }, found);
            Assert.False(busy.IsQueueSubscribed);

            var errors = new List<Exception>();
            var failing = new RedisMatchmaking(RedisUrl, MatchmakingSettings.Default);
            failing.OnGameFound += found.Add;
            failing.OnError += errors.Add;
            // A plain string under "match" makes the hash write fail. This raises one OnError,
            // leaves found unchanged, keeps the subscription, and puts game-3 back on the queue.
            Redis.StringSet("match", "not a hash");
            Redis.ListRightPush(Queue, "game-3");
            failing.Run();
            Assert.Single(errors);
            Assert.Equal(new[] { "game-2" }, found);
            Assert.True(failing.IsQueueSubscribed);
            failing.QueueUnsubscribe();
            Assert.Equal("game-3", (string)Redis.ListLeftPop(Queue));
            Redis.KeyDelete("match");
        }

        [Fact]
        public async Task UnreachableRedisRaisesOnErrorAndLivenessIsDown()
        {
            var errors = new List<Exception>();
            // Nothing listens on a freshly freed port, and the 1000 ms connectTimeout keeps the
            // failure quick.
            var matchmaking = new RedisMatchmaking($"localhost:{FreePort()},connectTimeout=1000", MatchmakingSettings.Default);
            matchmaking.OnError += errors.Add;
            matchmaking.Run();
            Assert.Single(errors);

            int port = FreePort();
            // CommunicationChannel serves the health endpoints for this matchmaking instance on
            // its own port.
            var channel = new CommunicationChannel(port, matchmaking);
            var (code, body) = await Get(port, "/liveness-check");
            // Stopped before the assertions so the port is released even when they fail.
            channel.Stop();
            Assert.Equal(503, code);
            Assert.Equal("down", (string)JObject.Parse(body)["Status"]);
        }

        [Fact]
        public async Task AggregateOfUpAndDownIsOutOfService()
        {
            var some = new AggregateHealthIndecator("some");
            // The readiness indicators are up as long as the shared test Redis is reachable.
            some.Register(new RedisMatchmaking(RedisUrl, MatchmakingSettings.Default).ReadinessIndicators);
            some.Register(new BoltHealtIndicator());

            int port = FreePort();
            var stop = new CancellationTokenSource();
            var config = new ServerConfig().AddRoute("/health", new HealthIndicatorHandler(some));
            // Ceen's listener runs until the token is cancelled; awaiting it afterwards waits for
            // it to close.
            var server = HttpServer.ListenAsync(new IPEndPoint(IPAddress.Loopback, port), false, config, stop.Token);
            var (code, _) = await Get(port, "/health");
            stop.Cancel();
            await server;
            // This mix of indicators is expected to map to 417.
            Assert.Equal(417, code);
        }
    }
}

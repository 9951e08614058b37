/*
 * Hosts the management HTTP server on the given port. The constructor sets process-wide JSON
 * defaults, wraps the queue's liveness and readiness indicators in two aggregates, maps each URL
 * path to its handler module, and starts listening at once, keeping the listener task. The health
 * routes report aggregated status, the /management routes drive the matchmaking queue, and
 * /metrics exports Prometheus text. Stop cancels the shared token source and then blocks until the
 * listener task ends, so it can only follow construction.
 */
using Ceen;
using Ceen.Httpd;
using Ceen.Httpd.Logging;
using GameplayServerMetrics.Server;
using GameplayServerMetrics.Server.Matchmaking;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GameplayServerMetrics
{
    class CommunicationChannel
    {
        private Task _serverTask;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public CommunicationChannel(int port, IMatchmakigQueue matchmaking)
        {
            // Sets the global Newtonsoft defaults that every handler's JsonConvert.SerializeObject
            // call picks up: null members are left out, and enums become camel-cased strings, so
            // Status.OutOfService is written as "outOfService".
            JsonConvert.DefaultSettings = () =>
            {
                var settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                settings.Converters.Add(new StringEnumConverter { CamelCaseText = true });
                return settings;
            };


            AggregateHealthIndecator liveness = new AggregateHealthIndecator("liveness");
            liveness.Register(matchmaking.LivenessIndicators);

            AggregateHealthIndecator readiness = new AggregateHealthIndecator("readiness");
            readiness.Register(matchmaking.ReadinessIndicators);

            var serverConfig = new ServerConfig()
                .AddLogger(new CLFStdOut())
                .AddRoute("/liveness-check", new HealthIndicatorHandler(liveness))
                .AddRoute("/readiness-check", new HealthIndicatorHandler(readiness))
                .AddRoute("/management/queue/subscribe", new MatchmakingQueueSubscribeHandler(matchmaking))
                .AddRoute("/management/queue/unsubscribe", new MatchmakingQueueUnsubscribeHandler(matchmaking))
                .AddRoute("/management/queue/status", new MatchmakingQueueStatusHandler(matchmaking))
                .AddRoute("/management/shutdown", new MatchmakingShutdownHandler(matchmaking))
                .AddRoute("/metrics", new PrometheusHandler());

            _serverTask = HttpServer.ListenAsync(new IPEndPoint(IPAddress.Any, port), false, serverConfig, _cancellationTokenSource.Token);
        }

        public void Init()
        {

        }
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
            _serverTask.Wait();
        }
    }
}

/*
 * Runs a server's matchmaking through Redis. Run connects and tries to pop a game id from a list
 * keyed by region and queue name; if the list is empty, it subscribes to a pub/sub channel of the
 * same name and pops again on each message. When a game is popped, the server's endpoint is
 * written to the "match" hash, the subscription is dropped, the id becomes CurrentMatchInfo and
 * OnGameFound fires. Failures in Run, Shutdown and game start are reported through OnError instead
 * of being thrown. Prometheus gauges record the wait time and the player and bot counts.
 */
using System;
using System.Collections.Generic;
using GameplayServerMetrics.Server.Management;
using Newtonsoft.Json;
using Prometheus;
using StackExchange.Redis;

namespace GameplayServerMetrics.Server.Matchmaking
{
    public class RedisMatchmaking : IMatchmaking<string, string>, IMatchmakigQueue
    {
        #region Metrics
        /// <summary>
        /// Seconds from Run until a game was found.
        /// </summary>
        private static readonly Gauge AwaitGame = Metrics.CreateGauge("game_awaiting", "How long the server await game from queue");
        private static readonly Gauge BotsCount = Metrics.CreateGauge("bots_count", "Count of AI in the game");
        private static readonly Gauge PlayersCount = Metrics.CreateGauge("player_count", "Count of humans in the game");
        #endregion

        public MatchmakingSettings Settings { get; private set; }

        /// <summary>
        /// Returns game entity id, in case when the match is started
        /// </summary>
        public string CurrentMatchInfo { get; private set; }
         /// <summary>
         /// logic or data based state that indicates game is currently started and the match is in progress
         /// </summary>
        public bool IsMatchStarted => CurrentMatchInfo != null;

        public event Action<string> OnGameFound;
        public event Action<MatchmakingSettings> OnInitialized;
        public event Action OnShutdown;
        public event Action<Exception> OnError;

        /// <summary>
        /// Passed unchanged to ConnectionMultiplexer.Connect, so it is a StackExchange.Redis
        /// configuration string.
        /// </summary>
        private readonly string _redisUrl;
        private readonly IPublicHostResolver _hostResolver;
        /// <summary>
        /// Null until Run connects; the health indicators and every queue operation use it, so they
        /// depend on Run having succeeded.
        /// </summary>
        private ConnectionMultiplexer _redisConnection;
        /// <summary>
        /// Non-null exactly while subscribed; IsQueueSubscribed is derived from it.
        /// </summary>
        private ChannelMessageQueue _redisQueue;
        /// <summary>
        /// Created in Run and observed in BeginGame when a game starts.
        /// </summary>
        private ITimer _awaitGameTimer;

        public RedisMatchmaking(string redisUrl, MatchmakingSettings settings)
        {
            Settings = settings;
            _redisUrl = redisUrl;
            _hostResolver = new StaticIpResolver(Environment.GetEnvironmentVariable("PUBLIC_IP") ?? "127.0.0.1", 5000);
        }

        /// <summary>
        /// A new indicator is built on each read and captures the current _redisConnection, so a
        /// read before Run passes it null.
        /// </summary>
        public IEnumerable<IHealthIndicator> LivenessIndicators =>
            new List<IHealthIndicator> {new RedisHealtIndicator(_redisConnection)};

        public IEnumerable<IHealthIndicator> ReadinessIndicators =>
            new List<IHealthIndicator>{new MatchmakingHealthIndicator<string, string>(this) };
        
        /// <summary>
        /// Combines the readiness and liveness indicators; it is not part of IMatchmakigQueue.
        /// </summary>
        public IEnumerable<IHealthIndicator> HealthIndicators =>
            new List<IHealthIndicator> { new MatchmakingHealthIndicator<string, string>(this), new RedisHealtIndicator(_redisConnection)};

        public void Run()
        {
            try
            {
                _awaitGameTimer = AwaitGame.NewTimer();
                // If connecting throws, the catch reports the exception through OnError and
                // OnInitialized is not raised.
                _redisConnection = ConnectionMultiplexer.Connect(_redisUrl);

                // BeginAwaitGame runs before OnInitialized, so when a game is already waiting,
                // OnGameFound fires before OnInitialized.
                BeginAwaitGame();
                OnInitialized?.Invoke(Settings);
            }
            catch (Exception e)
            {
                InternalOnError(e);
            }
        }

        /// <summary>
        /// Soft shutdown.
        /// Server can deny closing when state is not ready for settings.AllowShutdownServerDuringMatch mode
        /// </summary>
        public bool Shutdown()
        {
            try
            {
                // A refusal returns false without touching the subscription or raising OnShutdown.
                if (IsMatchStarted && !Settings.AllowShutdownServerDuringMatch)
                {
                    return false;
                }

                if (IsQueueSubscribed)
                {
                    QueueUnsubscribe();
                }

                // Returning true means any subscription has been dropped and the OnShutdown
                // handlers have run.
                OnShutdown?.Invoke();
                return true;
            }
            catch (Exception e)
            {
                InternalOnError(e);
                return false;
            }
        }

        private void BeginAwaitGame()
        {
            // Popping first picks up games queued before this server subscribed, since pub/sub
            // does not deliver messages published before the subscription.
            if (!TryPopGameFromQueue(out string gameInfo))
            {
                QueueSubscribe();
                return;
            }

            BeginGame(gameInfo);
        }

        private bool TryPopGameFromQueue(out string gameInfo)
        {
            gameInfo = null;
            string queue = ConstructServerQueueName();
            var db = _redisConnection.GetDatabase();

            // ListLeftPop removes and returns the head atomically, so when several servers share
            // the list, each game goes to one of them.
            var next = db.ListLeftPop(queue);
            // Covers a missing key or empty list (nil) as well as an empty-string element.
            if (next.IsNullOrEmpty)
            {
                return false;
            }

            gameInfo = next.ToString();
            return true;
        }

        public bool IsQueueSubscribed => _redisQueue != null;

        public void QueueUnsubscribe()
        {
            if (!IsQueueSubscribed)
            {
                return;
            }

            _redisQueue?.Unsubscribe();
            _redisQueue = null;
        }

        public void QueueSubscribe()
        {
            // Prevents a second subscription from replacing the active one.
            if (IsQueueSubscribed)
            {
                return;   
            }

            string queue = ConstructServerQueueName();
            ISubscriber sub = _redisConnection.GetSubscriber();
            _redisQueue = sub.Subscribe(queue);
            _redisQueue.OnMessage(message =>
            {
                // OnQueuePublishing ignores the channel and the body; each message only triggers
                // another pop, which may find the list empty if another server already took the
                // game.
                string channel = message.SubscriptionChannel.ToString();
                OnQueuePublishing(channel, message.ToString());
            });
        }

        private void BeginGame(string gameInfo)
        {
            try
            {
                // The endpoint is published first, so if this throws, CurrentMatchInfo is still
                // null and the catch requeues the game.
                PublishServerEndpoint(gameInfo);

                //stop awaiting game
                if (IsQueueSubscribed)
                {
                    QueueUnsubscribe();
                }

                CurrentMatchInfo = gameInfo;
                // Sets the game_awaiting gauge to the seconds elapsed since Run created the timer.
                _awaitGameTimer.ObserveDuration();

                // If an OnGameFound handler throws, the catch sees IsMatchStarted already true and
                // does not requeue the game.
                OnGameFound?.Invoke(gameInfo);
            }
            catch (Exception e)
            {
                InternalOnError(e);
                if (IsMatchStarted) return;
                // The popped game did not start: put it back at the head and keep awaiting games.
                _redisConnection.GetDatabase().ListLeftPush(ConstructServerQueueName(), gameInfo);
                // Resumes waiting; if the subscription is still active, QueueSubscribe returns
                // without doing anything.
                QueueSubscribe();
            }
        }

        private void PublishServerEndpoint(string gameInfo)
        {
            IDatabase db = _redisConnection.GetDatabase();

            var endpoint = _hostResolver.Resolve();
            // The "match" hash maps each game to the endpoint of the server that runs it.
            db.HashSet("match", gameInfo, $"{endpoint.Address}:{endpoint.Port}");
        }

        private void OnQueuePublishing(string queue, string message)
        {
            // An empty pop means another consumer took the game first, so the message is ignored.
            if (!TryPopGameFromQueue(out string gameInfo))
            {
                return;
            }
            BeginGame(gameInfo);
        }

        private string ConstructServerQueueName()
        {
            // Example: Region "eu" and MainQueueName "games" give "eu.games" as both the list key
            // and the channel name.
            return Settings.Region + "." + Settings.MainQueueName;
        }

        private void InternalOnError(Exception e)
        {
            // With no subscriber to OnError, the exception is discarded.
            OnError?.Invoke(e);
        }

        // called at the end of the game
        public void PublishMatchResults(IEnumerable<string> results)
        {
            
        }

        public void UpdateStats(uint players, uint bots)
        {
            // Each call overwrites the previous gauge values; the uint arguments are widened to
            // double.
            PlayersCount.Set(players);
            BotsCount.Set(bots);
        }

    }
}

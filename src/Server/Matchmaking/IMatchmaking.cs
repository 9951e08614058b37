/*
 * Contracts for a matchmaking client. IMatchmakigQueue covers health indicators, control of the
 * queue subscription, Run and Shutdown. IMatchmaking adds lifecycle events, the current match,
 * settings, and reporting of results and stats, typed by game entity and match result.
 * IPublicHostResolver supplies the endpoint that the server advertises.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using GameplayServerMetrics.Server.Management;

namespace GameplayServerMetrics.Server.Matchmaking
{
    public interface IMatchmaking<TGameEntity,TMatchResult> : IMatchmakigQueue
    {
        event Action<TGameEntity> OnGameFound;
        event Action<MatchmakingSettings> OnInitialized;
        event Action OnShutdown;
        event Action<Exception> OnError;

        TGameEntity CurrentMatchInfo { get; }
        bool IsMatchStarted { get; }

        MatchmakingSettings Settings { get; }

        void PublishMatchResults(IEnumerable<TMatchResult> results);
        void UpdateStats(uint players, uint bots);
    }

    public interface IMatchmakigQueue
    {
        IEnumerable<IHealthIndicator> LivenessIndicators { get; }
        IEnumerable<IHealthIndicator> ReadinessIndicators { get; }

        bool IsQueueSubscribed { get; }
        void QueueUnsubscribe();
        void QueueSubscribe();

        void Run();
        /// <summary>
        /// Returns whether shutdown went ahead; the Redis implementation returns false when it
        /// refuses or fails.
        /// </summary>
        bool Shutdown();
    }

    public interface IPublicHostResolver
    {
        IPEndPoint Resolve();
        bool TryResolve(out IPEndPoint endpoint);
    }
}

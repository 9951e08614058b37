/*
 * Read-only view of server state: player and bot counts, queue time, readiness, configs hash, and
 * whether the game has started and the queue is subscribed.
 */
using GameplayServerMetrics.Server.Matchmaking;

namespace GameplayServerMetrics
{
    /// <summary>
    /// Collect data about server status.
    /// </summary>
    interface IServerStatusProvider
    {
        int PlayersCount { get; }
        int BotsCount { get; }
        int QueueTime { get; }
        bool IsReadyForGame { get; }
        string ConfigsHash { get; }
        bool IsGameStarted { get; }
        bool IsQueueSubscribed { get; }
    }
}

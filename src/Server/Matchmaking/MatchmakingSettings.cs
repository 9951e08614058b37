/*
 * Matchmaking configuration held as a value type. Its properties can be set only inside the
 * struct, so Default's object initializer is the only shown way to fill it. Each read of Default
 * builds a fresh copy.
 */
namespace GameplayServerMetrics.Server.Matchmaking
{
    public struct MatchmakingSettings
    {
        public string Region { get;private set; }
        public string MainQueueName { get; private set; }
        public string CustomMatchQueue { get; private set; }
        public bool AllowShutdownServerDuringMatch { get; private set; }

        public static MatchmakingSettings Default
        {
            get => new MatchmakingSettings
                {
                    Region = "test",
                    MainQueueName = "match_queue",
                    CustomMatchQueue = "custom_match_queue",
                    AllowShutdownServerDuringMatch = false
                };
        }
    }
}

/*
 * Reports matchmaking health. While a match is running it reports Down, with the current match
 * info and the settings as details; otherwise it reports Up with the settings. The check runs on
 * the thread pool. Inside an aggregate, a running match therefore makes the combined status
 * OutOfService, or Down if every child is Down.
 */
using System.Threading.Tasks;

namespace GameplayServerMetrics.Server.Matchmaking
{
    public class MatchmakingHealthIndicator<TGameEntity, TMatchResult> : IHealthIndicator
    {
        private readonly IMatchmaking<TGameEntity, TMatchResult> _matchmaking;

        public string Name { get => "Matchmaking"; }

        public MatchmakingHealthIndicator(IMatchmaking<TGameEntity, TMatchResult> matchmaking)
        {
            _matchmaking = matchmaking;
        }

        public async Task<Health> Health()
        {
            return await Task.Run(() => HealthSync());
        }

        private Health HealthSync()
        {
            if (_matchmaking.IsMatchStarted)
            {
                return GameplayServerMetrics.Server.Health.Builder.Down().WithName(Name).WithDetail("game", _matchmaking.CurrentMatchInfo)
                    .WithDetail("settings", _matchmaking.Settings).Build();
            }

            return GameplayServerMetrics.Server.Health.Builder.Up().WithName(Name)
                .WithDetail("settings", _matchmaking.Settings).Build();
        }
    }
}

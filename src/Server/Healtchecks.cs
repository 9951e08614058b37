/*
 * Fixed indicators named Redis and Bolt, which always build a Down result, and ServerHealth, which
 * aggregates the two under the name server. Because both children are Down, the aggregate's
 * all-Down rule makes ServerHealth report Down every time.
 */
using System.Threading.Tasks;

namespace GameplayServerMetrics.Server
{
    class RedisHealtIndicator : IHealthIndicator
    {
        public string Name { get => "Redis"; }

        public async Task<Health> Health()
        {
            return GameplayServerMetrics.Server.Health.Builder.Down().WithName(Name).Build();
        }
    }

    class BoltHealtIndicator : IHealthIndicator
    {
        public string Name { get => "Bolt"; }

        public async Task<Health> Health()
        {
            return GameplayServerMetrics.Server.Health.Builder.Down().WithName(Name).Build();
        }
    }


    class ServerHealth : IServerHealth
    {
        private readonly AggregateHealthIndecator _indicator = new AggregateHealthIndecator("server");

        public ServerHealth()
        {
            _indicator.Register(new RedisHealtIndicator());
            _indicator.Register(new BoltHealtIndicator());
        }

        public async Task<Health> Health()
        {
            return await _indicator.Health();
        }
    }
}

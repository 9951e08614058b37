/*
 * Reports Redis health from a StackExchange.Redis connection: Up, with the multiplexer's status
 * text as a detail, when the connection exists and is connected, and Down otherwise, including for
 * a null connection. The check runs on the thread pool through Task.Run.
 */
using StackExchange.Redis;
using System.Threading.Tasks;

namespace GameplayServerMetrics.Server.Matchmaking
{
    public class RedisHealtIndicator : IHealthIndicator
    {
        public string Name { get => "Redis"; }
        private readonly ConnectionMultiplexer _connection;

        public RedisHealtIndicator(ConnectionMultiplexer connection)
        {
            _connection = connection;
        }

        public async Task<Health> Health()
        {
            return await Task.Run(() => HealthSync());
        }

        private Health HealthSync()
        {
            if (_connection != null && _connection.IsConnected)
            {
                return GameplayServerMetrics.Server.Health.Builder.Up()
                    .WithDetail("status", _connection.GetStatus())
                    .WithName(Name).Build();
            }
            return GameplayServerMetrics.Server.Health.Builder.Down().WithName(Name).Build();
        }
    }
}

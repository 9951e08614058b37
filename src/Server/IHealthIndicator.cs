/*
 * Health-check contracts: IHealthIndicator is a named check that produces a Health result
 * asynchronously, IServerHealth produces one without a name, and Status lists the states from Up
 * to Down.
 */
using System.Threading.Tasks;
using Ceen;
using Ceen.Httpd;
using Ceen.Httpd.Handler;
using GameplayServerMetrics.Server.Matchmaking;
using Newtonsoft.Json;

namespace GameplayServerMetrics.Server
{
    public interface IHealthIndicator
    {
        string Name { get; }
        Task<Health> Health();
    }

    public interface IServerHealth
    {
        Task<Health> Health();
    }

    public enum Status
    {
        Up,
        OutOfService,
        Unknown,
        Down
    }
}

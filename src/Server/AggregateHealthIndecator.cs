/*
 * Combines several health indicators into one. The registered indicators are queried concurrently,
 * and each result is nested as a detail under its own name. The combined status starts Up, drops
 * to OutOfService when any child is not Up, and becomes Down only when there is at least one child
 * and every child is Down.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GameplayServerMetrics.Server
{
    public class AggregateHealthIndecator : IHealthIndicator
    {
        public string Name { get; private set; }

        private readonly List<IHealthIndicator> _indecators = new List<IHealthIndicator>();

        public AggregateHealthIndecator(string name)
        {
            Name = name;
        }

        public bool Register(IHealthIndicator indicator)
        {
            _indecators.Add(indicator);
            return true;
        }
        public bool Register(IEnumerable<IHealthIndicator> indicators)
        {
            _indecators.AddRange(indicators);
            return true;
        }

        public async Task<Health> Health()
        {
            Health[] results = await Task.WhenAll(_indecators.Select(x => x.Health()).ToList());

            Health.Builder builder = Server.Health.Builder.Up();

            // Children that are Up and Down give OutOfService, two Down children give Down, and no
            // children give Up with empty details. Two children with the same Name make WithDetail
            // throw on the duplicate key.
            results.ToList().ForEach(health => {
                                                  builder.WithDetail(health.Name, health);
                                                  if (health.Status != Status.Up)
                                                  {
                                                      builder.Status(Status.OutOfService);
                                                  }
                                              });

            if (results.Count() > 0 && results.All(x => x.Status == Status.Down))
            {
                builder.Status(Status.Down);
            }

            return builder.WithName(Name).Build();
        }
    }
}

/*
 * The health result type, filled through its nested Builder. A builder creates one Health with a
 * status and a detail dictionary, its fluent methods change that same instance, and Build hands
 * the instance out. The setters are private, so only the nested Builder, which can reach them,
 * fills in a Health.
 */
using System.Collections.Generic;
using System.Linq;

namespace GameplayServerMetrics.Server
{
    public class Health
    {
        public string Name  { get; private set; }
        public Status Status  { get; private set; }
        public IDictionary<string, object> Details  { get; private set; }

        public class Builder
        {
            private readonly Health _health;

            public Builder() : this(Server.Status.Up)
            {

            }

            public Builder(Status status) : this(status, new Dictionary<string, object>())
            {
            }

            public Builder(Status status, IDictionary<string, object> details)
            {
                // The dictionary passed in is stored as is, so later WithDetail calls add to the
                // caller's own dictionary.
                _health = new Health
                {
                    Status = status,
                    Details = details
                };
            }

            public static Builder Unknown()
            {
                return new Builder(Server.Status.Unknown);
            }

            public static Builder Up()
            {
                return new Builder(Server.Status.Up);
            }

            public static Builder Down(System.Exception ex)
            {
                return new Builder(Server.Status.Down);
            }

            public static Builder Down()
            {
                return new Builder(Server.Status.Down);
            }

            public static Builder OutOfService()
            {
                return new Builder(Server.Status.OutOfService);
            }

            public Builder Status(Status status)
            {
                this._health.Status = status;
                return this;
            }

            public Builder WithDetail(string key, object value)
            {
                // Dictionary Add throws ArgumentException if the key is already present.
                _health.Details.Add(key, value);
                return this;
            }

            public Builder WithDetails(Dictionary<string, object> details)
            {
                // Union removes only identical key-value pairs: {a:1} with {a:1, b:2} gives {a:1,
                // b:2}, but {a:1} with {a:2} keeps both pairs, and ToDictionary then throws on the
                // repeated key.
                _health.Details = _health.Details.Union(details).ToDictionary(x => x.Key, x => x.Value);
                return this;
            }
         
            public Builder WithName(string name)
            {
                _health.Name = name;
                return this;
            }
            
            public Health Build()
            {
                // Returns the live instance, so builder calls made after Build still change it.
                return _health;
            }
        }
    }
}

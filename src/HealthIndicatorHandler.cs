/*
 * Serves one health indicator over HTTP. Each request disables caching, awaits the indicator, maps
 * its status to an HTTP status code and writes the health object as JSON. An error produces a
 * status line with no body: 500, unless an HttpErrorException supplies its own code.
 */
using Ceen;
using Ceen.Httpd;
using GameplayServerMetrics.Server;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace GameplayServerMetrics
{
    class HealthIndicatorHandler : IHttpModule
    {
        private readonly IHealthIndicator _indicator;

        public HealthIndicatorHandler(IHealthIndicator health)
        {
            _indicator = health;
        }

        public async Task<bool> HandleAsync(IHttpContext context)
        {
            var response = context.Response;
            try 
            {
                response.SetNonCacheable();

                Health health = await _indicator.Health();

                // Down gives 503 and OutOfService gives 417; Up and Unknown keep the response's
                // default status.
                if (health.Status == Status.Down) response.StatusCode = HttpStatusCode.ServiceUnavailable;
                if (health.Status == Status.OutOfService) response.StatusCode = HttpStatusCode.ExpectationFailed;

                await response.WriteAllJsonAsync(JsonConvert.SerializeObject(health));
            }
            catch (HttpErrorException e)
            {
                response.StatusCode = e.Code;
                response.StatusMessage = e.Message;
            }
            catch (Exception e)
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.StatusMessage = e.Message;
            }
            return true;
        }
    }
}

/*
 * Serves the Prometheus default registry at /metrics. The metrics are exported as text into a
 * memory stream, read back as a UTF-8 string and written to the response, with any error turned
 * into a status line.
 */
using Ceen;
using Prometheus;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GameplayServerMetrics
{
    class PrometheusHandler : IHttpModule
    {
        public PrometheusHandler() { }

        public async Task<bool> HandleAsync(IHttpContext context)
        {
            var response = context.Response;
            try
            {
                response.SetNonCacheable();

                MemoryStream stream = new MemoryStream();

                await Metrics.DefaultRegistry.CollectAndExportAsTextAsync(stream);

                // The export leaves the position at the end of the stream; without rewinding, the
                // read would return an empty string.
                stream.Position = 0;
                string content = await RequestUtility.ReadAllAsStringAsync(stream, Encoding.UTF8, new CancellationToken());

                await response.WriteAllAsync(content, Encoding.UTF8);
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

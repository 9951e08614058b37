/*
 * Empty implementation of IServerController with only a parameterless constructor.
 */
using Ceen;
using Ceen.Httpd;
using Ceen.Httpd.Handler;
using Newtonsoft.Json;

namespace GameplayServerMetrics.Server.Management
{
    class ServerController : IServerController
    {
        public ServerController()
        {
        }
    }
}

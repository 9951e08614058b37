/*
 * Declares an empty server controller interface with no members.
 */
namespace GameplayServerMetrics.Server.Management
{
    public interface IServerController
    {
    }
}

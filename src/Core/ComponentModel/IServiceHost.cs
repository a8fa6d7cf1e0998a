/*
 * A hosted service that is started with Start and stopped with Shutdown.
 */
namespace Aggregator.Agent.Core.ComponentModel
{
    public interface IServiceHost
    {
        void Start();
        void Shutdown();
    }
}

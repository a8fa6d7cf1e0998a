/*
 * Worker lifecycle contract with Initialize, Start and Stop members.
 */
namespace Aggregator.Agent.Workers
{
    public interface IWorker
    {
        void Initialize();
        void Start();
        void Stop();
    }
}

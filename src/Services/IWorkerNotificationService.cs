/*
 * Contract pairing worker observer registration with broadcasting of worker event arguments.
 */
namespace Aggregator.Agent.Services
{
    public interface IWorkerNotificationService
    {
        void Register(IWorkerObserver observer);
        void Broadcast(WorkerEventArgs args);
    }
}

/*
 * Observer that receives worker events and has a settable assigned Worker.
 */
namespace Aggregator.Agent.Services
{
    public interface IWorkerObserver
    {
        Worker Assigned { get; set; }
        void OnWorkEvent(WorkerEventArgs args);
    }
}

/*
 * Delivers a worker event only to observers whose Assigned value equals the event's Worker and
 * skips all others. Registration and broadcast share one lock, so callbacks run while it is held
 * and registration waits on broadcasts. An observer that throws stops delivery to the observers
 * after it.
 */
using System.Collections.Generic;
using log4net;
using Aggregator.Agent.Core.Services;

namespace Aggregator.Agent.Services
{
    public sealed class BasicWorkerNotificationService : IWorkerNotificationService
    {
        private static readonly ILog Log = LogManager.GetLogger("WorkerNotificationService");

        private readonly List<IWorkerObserver> observers = new List<IWorkerObserver>();
        private readonly object Lock = new object();

        public BasicWorkerNotificationService()
        {
        }

        public void Broadcast(WorkerEventArgs args)
        {
            lock (Lock)
            {
                Log.DebugFormat("Broadcasting event worker -> {0} state -> {1}", args.Worker, args.State);
                observers.ForEach(each => { if (args.Worker == each.Assigned) { each.OnWorkEvent(args); } });
            }
        }

        public void Register(IWorkerObserver observer)
        {
            lock (Lock)
            {
                observers.Add(observer);
            }
        }
    }
}

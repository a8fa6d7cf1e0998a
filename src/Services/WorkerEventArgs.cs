/*
 * Carries a worker state notification together with the worker it concerns and the UTC time it
 * happened; the shorter constructor stamps the current UTC time. Neither constructor sets
 * Schedules, which stays null until code in the same assembly assigns it.
 */
using System;
using System.Collections.Generic;

namespace Aggregator.Agent.Services
{
    
    public class WorkerEventArgs : EventArgs
    {
        public WorkerEventArgs(WorkerStateNotification notification, Worker worker, DateTime eventUtc)
        {
            State = notification;
            Worker = worker;
            EventUtc = eventUtc;
        }

        public WorkerEventArgs(WorkerStateNotification notification, Worker worker)
            : this(notification, worker, DateTime.UtcNow) {}

        public WorkerStateNotification State { get; private set; }
        public Worker Worker { get; private set; }
        public DateTime EventUtc { get; private set; }
        public IEnumerable<Core.PluginResourceSchedule> Schedules { get; internal set; }
    }

}

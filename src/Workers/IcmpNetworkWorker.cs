/*
 * Every minute, asks the IIcmpNetworkService registered in the ServiceLocator to collect, passing
 * the collection start time, and logs the count and duration. It then re-arms a one-shot timer
 * with the time taken subtracted, with a 10-second floor. Stop disposes the timer and sets it to
 * null under the lock, so a tick in progress does not restart it.
 */
using System;
using System.Timers;
using Aggregator.Agent.Core.Extensions;
using Aggregator.Agent.Services;
using log4net;
using Log = log4net.ILog;

namespace Aggregator.Agent.Workers
{
    public sealed class IcmpNetworkWorker : IWorker
    {
        private static readonly Log Log = LogManager.GetLogger(typeof(IcmpNetworkWorker));

        private readonly object Lock = new object();
        private DateTime? lastCollectionTime;
        private System.Timers.Timer timer;
        private const int TimerInterval = 60 * 1000;

        public void Initialize()
        {
            timer = new System.Timers.Timer(TimerInterval);
            timer.Elapsed += OnTimedEvent;
            timer.AutoReset = false;
        }

        public void Start()
        {
            // Before Initialize or after Stop, the timer is null and Start does nothing.
            if (timer != null) timer.Start();
        }

        public void Stop()
        {
            lock (Lock)
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            var startCollection = WorkerUtilities.CheckAndWaitEarlyFire(
                lastCollectionTime, TimerInterval);
            try
            {
                // The service is looked up on every tick rather than cached.
                var service = ServiceLocator.Instance.GetService<Core.ComponentModel.IIcmpNetworkService>();
                Log.Info("Performing icmp network check");
                int n = service.Collect(startCollection);
                Log.InfoFormat("Collected {0} icmp schedules {1}", n,
                    DateTime.UtcNow.Subtract(startCollection).FormatElapsed());
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Collect caught an exception: {0}", ex.Message);
            }
            finally
            {
                // Recorded even when Collect throws, so the next early-fire check still has a
                // reference time.
                lastCollectionTime = startCollection;
                lock (Lock)
                {
                    if (timer != null)
                    {
                        // If a collection took 20 s, the next tick is 40,000 ms away. If it took
                        // 60 s or more, the floor of 10,000 ms applies.
                        timer.Interval = Math.Max(10 * 1000, TimerInterval - DateTime.UtcNow.Subtract(startCollection).TotalMilliseconds);
                        timer.Start();
                    }
                }
            }
        }
    }
}

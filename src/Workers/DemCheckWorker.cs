/*
 * Every minute, picks the DEM schedules that are due and passes them to DigitalExperienceService.
 * It then advances each one by its Period and re-arms a one-shot timer with the time the run took
 * subtracted. Stop disposes the timer and sets it to null under the lock, and the tick checks for
 * null before restarting, so no run is scheduled after Stop.
 */
using System;
using System.Linq;
using System.Timers;
using Aggregator.Agent.Core.Extensions;
using Aggregator.Agent.DEM;
using log4net;
using Log = log4net.ILog;

namespace Aggregator.Agent.Workers
{
    internal sealed class DemCheckWorker : IWorker
    {
        private static readonly Log Log = LogManager.GetLogger(typeof(DemCheckWorker));

        /// <summary>
        /// The nominal cycle is 60,000 ms.
        /// </summary>
        private const double timerInterval = 60 * 1000;

        private readonly object Lock = new object();
        private System.Timers.Timer _timer;
        private DateTime? lastCollectionTime;

        public void Initialize()
        {
            _timer = new Timer(timerInterval);
            _timer.Elapsed += OnTimedCheckEvent;
            _timer.AutoReset = false;
        }

        public void Start()
        {
            Log.Info("Starting");
            if (_timer != null) _timer.Start();
        }

        public void Stop()
        {
            Log.Info("Stopping");
            lock (Lock)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void OnTimedCheckEvent(object source, ElapsedEventArgs e)
        {
            // The returned time serves as the due cutoff, as the base for schedules that have
            // never run, and as the start for measuring elapsed time.
            var startCollection = WorkerUtilities.CheckAndWaitEarlyFire(
                lastCollectionTime, timerInterval);

            var dueSchedules = MonitorScheduleManager.Instance.Schedules
                .Where(sched => !sched.NextCheckTime.HasValue || sched.NextCheckTime.Value <= startCollection).ToList();

            int issued = 0;
            try
            {
                Log.InfoFormat("Performing DEM checks - start {0}",
                    startCollection.DetailedTime());

                issued = DigitalExperienceService.Instance.Check(dueSchedules);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("DEM checks caught an exception: {0}", ex.Message);
            }
            finally
            {
                foreach (var sched in dueSchedules)
                {
                    // Schedules are advanced from their previous due time, not from now. For
                    // example, 10:00:00 with Period 300 becomes 10:05:00. This is in finally, so
                    // schedules advance even when Check throws.
                    sched.NextCheckTime = sched.NextCheckTime.HasValue ? sched.NextCheckTime.Value.AddSeconds(sched.Period) : startCollection.AddSeconds(sched.Period);
                }

                var elapsed = DateTime.UtcNow.Subtract(startCollection);
                Log.InfoFormat("{0} DEM checks completed {1}", issued, elapsed.FormatElapsed());

                lock (Lock)
                {
                    if (_timer != null)
                    {
                        // If the checks took 15 s, the next tick is 45,000 ms away. If they took
                        // 55 s, the 10-second floor applies.
                        _timer.Interval = Math.Max(10 * 1000, timerInterval - elapsed.TotalMilliseconds);
                        _timer.Start();
                    }
                }
                lastCollectionTime = startCollection;
            }
        }
    }
}

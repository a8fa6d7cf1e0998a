/*
 * Delays a timer tick that fires before a full interval has passed since the last run, and returns
 * the UTC time to use for the run.
 */
using System;
using System.Threading;
using log4net;

namespace Aggregator.Agent.Workers
{
    internal static class WorkerUtilities
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WorkerUtilities));

        internal static DateTime CheckAndWaitEarlyFire(DateTime? last, double interval)
        {
            var now = DateTime.UtcNow;
            if (last.HasValue)
            {
                // With an interval of 60000 ms and a last run 59500 ms ago, remaining is 500, so
                // it sleeps 500 ms; with no last run there is no wait.
                var remaining = interval - now.Subtract(last.Value).TotalMilliseconds;
                if (remaining > 0)
                {
                    Log.DebugFormat("Timer fired {0:0} ms early; waiting", remaining);
                    Thread.Sleep((int)remaining);
                    now = DateTime.UtcNow;
                }
            }
            return now;
        }
    }
}

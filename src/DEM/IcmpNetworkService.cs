/*
 * Singleton that pings scheduled targets and queues their results. Initialize replaces the
 * schedule table, Update applies adds, updates and deletes, Collect checks every due schedule
 * while the service is started, and DequeueResults drains the queue. The schedule table and the
 * result queue are guarded by separate locks, so reading results never waits on a running check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using log4net;

namespace Aggregator.Agent.DEM
{
    internal sealed class IcmpNetworkService : IIcmpNetworkService, IServiceHost
    {
        /// <summary>
        /// Each check sends this many pings, and packet loss is computed against this count.
        /// </summary>
        private const int PingCount = 10;

        private static readonly ILog Log = LogManager.GetLogger(typeof(IcmpNetworkService));

        private static readonly IcmpNetworkService instance = new IcmpNetworkService();

        internal static IcmpNetworkService Instance => instance;

        private readonly Dictionary<long, IcmpNetworkCheckSchedule> schedules = new Dictionary<long, IcmpNetworkCheckSchedule>();
        private readonly Queue<Dictionary<string, object>> results = new Queue<Dictionary<string, object>>();
        /// <summary>
        /// Volatile, so a Start or Shutdown on one thread is seen by Collect running on another.
        /// </summary>
        private volatile bool running;

        private IcmpNetworkService() { }

        public void Start()
        {
            running = true;
        }

        public void Shutdown()
        {
            running = false;
        }

        internal void Initialize(List<IcmpNetworkCheckSchedule> icmpSchedules)
        {
            lock (schedules)
            {
                schedules.Clear();
                // For List arguments, List's own ForEach method takes precedence over the
                // extension; a duplicate id keeps the last entry.
                icmpSchedules.ForEach(each => schedules[each.Id] = each);
                Log.InfoFormat("Received {0} icmp schedules", schedules.Count);
            }
        }

        internal void Update(IcmpNetworkScheduleUpdate update)
        {
            lock (schedules)
            {
                // Adds and updates both overwrite by id. Deletes run afterwards, so an id that is
                // both added and deleted ends up removed, and deleting an unknown id does nothing.
                update.Add.Concat(update.Update).ToList().ForEach(each => schedules[each.Id] = each);
                update.Delete.ForEach(id => schedules.Remove(id));
                Log.InfoFormat("Processed {0} adds, {1} updates, {2} deletes of icmp schedules", update.Add.Count, update.Update.Count, update.Delete.Count);
            }
        }

        public int Collect(DateTime collectionTime)
        {
            if (!running)
            {
                return 0;
            }
            List<IcmpNetworkCheckSchedule> due;
            lock (schedules)
            {
                // A schedule that has never been checked is due at once. The due list is copied
                // under the lock, and the pings run outside it, so updates are not blocked by slow
                // checks.
                due = schedules.Values.Where(each => !each.NextCheckTime.HasValue || each.NextCheckTime.Value <= collectionTime).ToList();
            }
            foreach (var schedule in due)
            {
                // The next time is counted from collectionTime before the check runs, so a slow
                // check does not shift the cadence: frequency 60 at 10:00:00 gives 10:01:00.
                schedule.NextCheckTime = collectionTime.AddSeconds(schedule.Frequency);
                var result = Check(schedule, collectionTime);
                lock (results)
                {
                    results.Enqueue(result);
                }
            }
            // The number of schedules checked, or 0 while the service is stopped.
            return due.Count;
        }

        internal List<Dictionary<string, object>> DequeueResults()
        {
            lock (results)
            {
                // Copying and clearing under the same lock means each result is returned exactly
                // once.
                var ret = results.ToList();
                results.Clear();
                return ret;
            }
        }

        private Dictionary<string, object> Check(IcmpNetworkCheckSchedule schedule, DateTime collectionTime)
        {
            // The address is refreshed before each check. With no address no pings are sent, which
            // gives 100 percent loss and null latency and jitter.
            DnsService.RefreshIp(schedule);
            var roundTrips = new List<long>();
            if (schedule.IPAddress == null)
            {
                Log.ErrorFormat("No address for icmp schedule {0} fqdn {1}", schedule.Id, schedule.Fqdn);
            }
            else
            {
                using (var ping = new Ping())
                {
                    for (int i = 0; i < PingCount; i++)
                    {
                        try
                        {
                            // Any status other than Success counts as a lost packet, as does an
                            // exception.
                            var reply = ping.Send(schedule.IPAddress, DemOptions.Instance.PingTimeout);
                            if (reply.Status == IPStatus.Success)
                            {
                                roundTrips.Add(reply.RoundtripTime);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.ErrorFormat("Ping of {0} raised an exception: {1}", schedule.IPAddress, ex.Message);
                        }
                    }
                }
            }

            // Jitter is the mean absolute difference between consecutive successful round trips;
            // 10, 14, 11 ms give (4 + 3) / 2 = 3.5. Lost packets are skipped, not counted as gaps.
            float? jitter = roundTrips.Count > 1
                ? (float?)roundTrips.Skip(1).Select((rtt, i) => Math.Abs(rtt - roundTrips[i])).Average()
                : null;
            // For example, 7 replies out of 10 give 100 * 3 / 10 = 30 percent loss.
            var statistics = new PingStatistics(jitter, 100f * (PingCount - roundTrips.Count) / PingCount);
            return new Dictionary<string, object>
            {
                { "id", schedule.Id },
                { "timestamp", collectionTime.ToString("yyyy-MM-dd HH:mm:ss") },
                { "latency", roundTrips.Any() ? (float?)roundTrips.Average() : null },
                { "jitter", statistics.Jitter },
                { "packet_loss", statistics.PacketLoss }
            };
        }
    }
}

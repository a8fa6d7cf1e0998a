/*
 * Holds the agent's monitor schedules keyed by monitor point id, shared through a single instance
 * and guarded by a reader-writer lock. Initialize loads a set of schedules, ProcessFromCloud
 * applies adds, updates and deletes, and Schedules hands out a snapshot list. Writers hold the
 * write lock for a whole batch, so readers never see a half-applied change.
 */
using System;
using System.Collections.Generic;
using Aggregator.Agent.Core;
using log4net;
using System.Threading;

namespace Aggregator.Agent.DEM
{
    internal sealed class MonitorScheduleManager
    {
        private readonly ReaderWriterLockSlim schedulesLock = new ReaderWriterLockSlim();
        private readonly Dictionary<long, MonitorSchedule> monitorSchedules = new Dictionary<long, MonitorSchedule>();

        private MonitorScheduleManager() { }

        static ILog Log = LogManager.GetLogger(typeof(MonitorScheduleManager));

        private static readonly MonitorScheduleManager instance = new MonitorScheduleManager();

        internal static MonitorScheduleManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Copies the entries into a new list under the read lock so callers can iterate it while
        /// writers change the dictionary; the schedule objects themselves are shared, not copied.
        /// </summary>
        internal List<MonitorSchedule> Schedules
        {
            get
            {
                try
                {
                    schedulesLock.EnterReadLock();
                    var res = new List<MonitorSchedule>();
                    foreach (var key in monitorSchedules.Keys)
                    {
                        res.Add(monitorSchedules[key]);
                    }
                    return res;
                }
                finally
                {
                    schedulesLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Adds or overwrites entries without removing ones absent from the list, and clears each
        /// schedule's NextCheckTime; the logged count is the dictionary total, not the input size.
        /// </summary>
        internal void Initialize(List<MonitorSchedule> schedules)
        {
            try
            {
                schedulesLock.EnterWriteLock();
                schedules.ForEach(schedule =>
                {
                    monitorSchedules[schedule.MonitorPointId] = schedule;
                    schedule.NextCheckTime = default(DateTime?);
                });
                Log.InfoFormat("Received {0} monitor schedules", monitorSchedules.Keys.Count);
            }
            finally
            {
                schedulesLock.ExitWriteLock();
            }
        }

        internal void ProcessFromCloud(MonitorScheduleChanges schedules)
        {
            try
            {
                schedulesLock.EnterWriteLock();
                var changedAddOrUpdate = new List<MonitorSchedule>();
                changedAddOrUpdate.AddRange(schedules.Add);
                changedAddOrUpdate.AddRange(schedules.Update);
                if (changedAddOrUpdate.Count > 0)
                {
                    Log.InfoFormat("Processing {0} adds and {1} updates", schedules.Add.Count, schedules.Update.Count);
                }
                foreach (var schedule in changedAddOrUpdate)
                {
                    // New schedules keep no next check time, while known ones take one from the
                    // rule below.
                    schedule.NextCheckTime = default(DateTime?);
                    if (monitorSchedules.ContainsKey(schedule.MonitorPointId))
                    {
                        var existingSchedule = monitorSchedules[schedule.MonitorPointId];
                        // A shorter period pulls the next check forward to now plus the new
                        // period, e.g. 300 s cut to 60 s gives now + 60 s; an equal or longer
                        // period keeps the old entry's time.
                        if (schedule.Period < existingSchedule.Period)
                        {
                            schedule.NextCheckTime = DateTime.UtcNow.AddSeconds(schedule.Period);
                        }
                        else
                        {
                            schedule.NextCheckTime = existingSchedule.NextCheckTime;
                        }
                    }
                    // Updates for unknown ids act as adds; an id in both Add and Update is handled
                    // twice, the second time as existing.
                    monitorSchedules[schedule.MonitorPointId] = schedule;
                }
                if (schedules.Delete.Count > 0)
                {
                    Log.InfoFormat("Processing {0} deletes", schedules.Delete.Count);
                }
                foreach (var id in schedules.Delete)
                {
                    // Deleting an id that is not held is ignored.
                    if (monitorSchedules.ContainsKey(id))
                    {
                        monitorSchedules.Remove(id);
                    }
                }
            }
            finally
            {
                schedulesLock.ExitWriteLock();
            }
        }
    }
}

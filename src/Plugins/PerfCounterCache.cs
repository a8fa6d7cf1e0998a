/*
 * Keeps live PerformanceCounter objects so that repeated metric reads reuse one counter instead of
 * creating a new one each time. PerfCounterOptions carries the category, counter, instance and
 * schedule for a read, and can map the names through PerfMapper. The cache groups entries by
 * schedule id and, within a group, matches on alert threshold, counter name and instance name.
 * Every Get stamps the entry's last-use time. When the collection worker reports the end of a
 * pass, entries left unused for at least the configured cleanup window are disposed and dropped.
 */
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Services;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Aggregator.Agent.Plugins
{
    internal struct PerfCounterOptions
    {
        internal PluginResourceSchedule Schedule { get; }
        internal string Category { get; }
        internal string Counter { get; }
        internal string Instance { get; }
        internal PerfCacheFlags Flags { get; }

        /// <summary>
        /// When PerformMap is set, both the category and the counter are replaced by PerfMapper's
        /// mapping; the instance is never mapped.
        /// </summary>
        internal PerfCounterOptions(string category, string counter, PluginResourceSchedule schedule, PerfCacheFlags flags = PerfCacheFlags.None, string instance = null) : this()
        {
            Flags = flags;
            Schedule = schedule;
            Instance = instance;

            // If the PerformMap is specified, we map the original category and counter
            Category = flags.HasFlag(PerfCacheFlags.PerformMap)
                        ? PerfMapper.Instance.Map(category)
                        : category;
            Counter = flags.HasFlag(PerfCacheFlags.PerformMap)
                        ? PerfMapper.Instance.Map(counter)
                        : counter;
        }
    }
    internal sealed class PerfCounterCache : IWorkerObserver
    {
        /// <summary>
        /// Always reports the collection worker; any assignment is ignored.
        /// </summary>
        public Worker Assigned { get { return Worker.Collection; } set {} }

        /// <summary>
        /// Maps a schedule id to the entries created for it. Each list is guarded by locking on the
        /// list itself, both in lookups and in cleanup.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<PerfCounterEntry>> table =
                new ConcurrentDictionary<int, List<PerfCounterEntry>>();

        class PerfCounterEntry
        {
            /// <summary>
            /// Time of the last Get that returned this entry; cleanup compares it with the end of a
            /// collection pass.
            /// </summary>
            internal DateTime LastLive;
            internal PerformanceCounter Counter;
            internal int? ThresholdId;
        }
        /// <summary>
        /// Acts only on the End notification from the collection worker. For example, with a window
        /// of 300 seconds, an entry last read 301 seconds before the pass ended is disposed.
        /// </summary>
        public void OnWorkEvent(WorkerEventArgs args)
        {
            if (Worker.Collection != args.Worker) { return; }

            if (WorkerStateNotification.End != args.State) { return; }

            // step through each
            var counterSets = table.Values;
            var endCollection = DateTime.Now;
            foreach (var entries in counterSets)
            {
                lock (entries)
                {
                    // FindAll first copies the stale entries into a new list, so removing them
                    // from entries inside ForEach does not alter the list being iterated.
                    entries.FindAll(each => endCollection.Subtract(each.LastLive).TotalSeconds >= AgentContext.Current.CounterCleanupWindow)
                            .ForEach(each =>
                                        {
                                            MetricLog.DebugFormat("Cleanup counter category {0} name {1} inst {2} ",
                                                each.Counter.CategoryName,
                                                each.Counter.CounterName,
                                                each.Counter.InstanceName.PrettyNull());
                                            each.Counter.Dispose();
                                            entries.Remove(each);
                                        });
                }
            }
        }


        static readonly PerfCounterCache instance = new PerfCounterCache();
        static readonly ILog MetricLog = LogManager.GetLogger("PerfCounterCache");

        /// <summary>
        /// Registration runs once, when the static instance is built, so the cache receives worker
        /// events from its first use onward.
        /// </summary>
        PerfCounterCache()
        {
            ServiceLocator.Instance.GetService<IWorkerNotificationService>().Register(this);
        }

        internal static PerfCounterCache Instance { get { return instance; } }

        /// <summary>
        /// Returns null both when no counter can be obtained and when reading the counter throws.
        /// </summary>
        internal float? ReadNextValue(ref PerfCounterOptions options)
        {
            var counter = this.Get(ref options);
            if (null == counter) { return null; }

            return ReadNextValue(counter);
        }

        internal PerformanceCounter Get(ref PerfCounterOptions options)
        {
            var cache = OnGet(ref options);

            if (null == cache) { return null;  }

            // The stamp is set here rather than in OnGet, so only reads through Get keep an entry
            // alive.
            cache.LastLive = DateTime.Now;
            return cache.Counter;
        }

        /// <summary>
        /// Any exception from NextValue is logged with the counter's names and turned into null
        /// instead of being thrown.
        /// </summary>
        private float? ReadNextValue(PerformanceCounter counter)
        {
            try
            {
                return counter.NextValue();
            }
            catch (Exception ex)
            {
                MetricLog.ErrorFormat("PerfCounterCache ReadNextValue caught an exception for category {0} counter {1} instance {2}: {3}",
                    counter.CategoryName, counter.CounterName, counter.InstanceName.PrettyNull(), ex.Message);
                return null;
            }
        }

        private PerfCounterEntry OnGet(ref PerfCounterOptions options)
        {
            var category = options.Category;
            var counter = options.Counter;
            var instance = options.Instance;
            

            // GetOrAdd creates a schedule's group on first use; the per-list lock below serializes
            // lookups and additions within that group.
            var results = table.GetOrAdd(options.Schedule.Id, k => new List<PerfCounterEntry>());
            PerfCounterEntry entry = null;

            lock (results)
            {
                // find counter that matches this schedule's threshold and instance
                var threshold = options.Schedule.AlertThresholdId;
                // A PerformanceCounter built without an instance has an empty InstanceName, so a
                // null requested instance is compared as an empty string.
                entry = results.Find(c => c.ThresholdId == threshold && c.Counter.CounterName == counter && c.Counter.InstanceName == (instance ?? string.Empty));

                // found an existing entry for this schedule
                if (null != entry)
                {

                    return entry;
                }

                var newCounter = (null == options.Instance)
                                    ? new PerformanceCounter(options.Category, options.Counter)
                                    : new PerformanceCounter(options.Category, options.Counter, options.Instance);
                // LastLive keeps its default value here; Get sets it right after this method
                // returns.
                entry = new PerfCounterEntry { Counter = newCounter, ThresholdId = options.Schedule.AlertThresholdId };

                results.Add(entry);
            }

            MetricLog.DebugFormat("PerfCounterCache - new counter returned for cat {0} counter {1} inst {2}",
                                        category, counter, instance.PrettyNull());
            // The first NextValue of a fresh counter has no earlier sample to compare against and
            // commonly yields 0. When it does, waiting one second lets the caller's next read
            // cover a real interval. This read runs outside the list lock, so the wait delays only
            // this call.
            if (options.Flags.HasFlag(PerfCacheFlags.WaitIfNew))
            {
                var value = ReadNextValue(entry.Counter);
                if (value.HasValue && (0.0f == value.GetValueOrDefault()))
                { Thread.Sleep(1000); }
            }

            return entry;
        }

    }
}

/*
 * Builds and memoizes event log counts for one collection time, fixed at construction. Counts are
 * stored as lazy values keyed by the filter's JSON, so schedules with identical filters share one
 * count. BuildQueries registers the schedules' queries up front and resolves their log names then.
 * Query returns a count, running its query on first access. EventLogQueryBuild reports how many
 * schedules produced a query and why the others failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace Aggregator.Agent.Core.EventLog
{
    internal sealed class EventLogQueryBuild
    {
        /// <summary>
        /// Counted once per schedule that built, including schedules whose filter already had a
        /// query, so it can exceed the number of distinct queries.
        /// </summary>
        internal int Queries { get; set; }
        internal List<string> BuildErrors { get; } = new List<string>();

        public override string ToString()
        {
            return string.Format("Event log queries built: {0}, build errors: {1}", Queries, BuildErrors.Count);
        }
    }

    /// <summary>
    /// The event log queries of one collection: one per filter, run once on first Query, over the filter's window ending at the collection time.
    /// </summary>
    internal sealed class EventLogQueryCache : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EventLogQueryCache));

        private readonly EventLogQueryHelper helper;
        private readonly DateTime eventUtc;
        /// <summary>
        /// The values are Lazy so a count runs at most once per key. If GetOrAdd races and creates
        /// two Lazy objects, only the stored one is ever evaluated.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<float?>> queries = new ConcurrentDictionary<string, Lazy<float?>>();

        internal EventLogQueryCache(EventLogQueryHelper helper, DateTime eventUtc)
        {
            this.helper = helper;
            this.eventUtc = eventUtc;
        }

        internal EventLogQueryBuild BuildQueries(IEnumerable<PluginResourceSchedule> schedules)
        {
            var build = new EventLogQueryBuild();
            foreach (var schedule in schedules)
            {
                try
                {
                    // nullOnError is false, so a bad option throws into the catch below and is
                    // recorded, instead of yielding null.
                    var filter = EventLogFilter.FromJson(schedule.Option, false);
                    // Log names are resolved now, for new keys only, so an unknown log type is
                    // recorded as a build error rather than surfacing at query time.
                    queries.GetOrAdd(filter.ToString(), key => Build(filter, helper.FindLogNames(filter.LogType)));
                    build.Queries++;
                }
                catch (Exception ex)
                {
                    build.BuildErrors.Add(string.Format("schedule {0} option '{1}': {2}", schedule.Id, schedule.Option.PrettyNull(), ex.Message));
                }
            }
            return build;
        }

        internal float? Query(EventLogFilter filter)
        {
            // A filter that was not built earlier gets a query with no log names. The names are
            // then resolved inside the Lazy, so an unknown log type there yields null.
            return queries.GetOrAdd(filter.ToString(), key => Build(filter, null)).Value;
        }

        private Lazy<float?> Build(EventLogFilter filter, string[] logNames)
        {
            return new Lazy<float?>(() =>
            {
                try
                {
                    // Any failure, including an unknown log, is logged and yields null. That null
                    // stays cached, so the query is not retried within this cache.
                    return helper.Count(logNames ?? helper.FindLogNames(filter.LogType), filter, filter.Since(eventUtc), eventUtc);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("EventLogQueryCache query {0} caught an exception: {1}", filter, ex.Message);
                    return null;
                }
            });
        }

        public void Dispose()
        {
            // Clearing drops every query, and any Lazy that has not started is never run.
            queries.Clear();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.EventLog;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.Services;


namespace Aggregator.Agent.Plugins
{
	public class EventLogPlugin : IPlugin, IWorkerObserver
	{
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("EventLogPlugin");
		private readonly EventLogQueryHelper helper = new EventLogQueryHelper();
		private volatile EventLogQueryCache queryCache;
		public Worker Assigned { get; set; } = Worker.Collection;

		public void OnWorkEvent(WorkerEventArgs args)
		{
			// We only care about the collection worker
			if (Worker.Collection != args.Worker)
			{
				return;
			}

			switch (args.State)
			{
				case WorkerStateNotification.Start:
					// Without schedules no new cache is built and the current one is kept.
					if (args.Schedules == null)
						break;

					// Only keys whose first dot-separated segment is exactly "event_log" match, so
					// "event_log.x" matches and "event_logs.x" does not.
					var relevantSchedules = args.Schedules
					  .Where(each => each.PluginResourceTextKey.Split('.').FirstOrDefault() == "event_log");

					// A fresh cache is built for each collection run, stamped with the event time,
					// and it lives only until the End notification.
					queryCache = new EventLogQueryCache(helper, args.EventUtc);

					var buildResult = queryCache.BuildQueries(relevantSchedules);

					if (buildResult.BuildErrors.Any())
						buildResult.BuildErrors.ForEach(err => Log.ErrorFormat("Build query error: {0}", err));

					Log.Debug(buildResult);
					break;

				case WorkerStateNotification.End:
					if (queryCache == null)
						break;

					queryCache.Dispose();
					// After End, CollectMetric logs an error and returns null until the next Start
					// builds a cache.
					queryCache = null;
					break;
			}
		}

		public EventLogPlugin()
		{
			ServiceLocator.Instance.GetService<IWorkerNotificationService>().Register(this);
		}

		public Dictionary<string, object> Discover(PluginResource pluginResource)
		{
			var results = helper.FindSourceNamesFromAllLogs();
			return new Dictionary<string, object>
			{
				{ "options", results.ToArray() }
			};
		}

		public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
		{
			string option = schedule.Option;
			EventLogFilter filter = EventLogFilter.FromJson(option, true);

			// An option that does not parse as a filter counts every entry in every event log
			// instead of using the query cache.
			if (null == filter)
			{
				Log.WarnFormat("Could not create filter from option '{0}'", option.PrettyNull());
				return EventLog.GetEventLogs()
					.SelectMany(l => l.Entries.Cast<EventLogEntry>())
					.Count();
			}
			
			if (queryCache == null)
			{
				Log.Error("EventLog Plugin - no query cache available.");
				return null;
			}

			Log.DebugFormat("CollectMetric with option -> {0}", option);

			// The start time only feeds the duration in the debug message below.
			DateTime start = DateTime.Now;
			var result = queryCache.Query(filter);
			Log.DebugFormat("Query returned {0} result provider -> {1} id -> {2} scheduleId -> {3} ({4}ms)", result, filter.Source, filter.EventId, schedule.Id, DateTime.Now.Subtract(start).TotalMilliseconds);
			return result;
		}

		public Dictionary<string, string> GetConfig(PluginResource pluginResource)
		{
			return new Dictionary<string, string>();
		}
	}
}

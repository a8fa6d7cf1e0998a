/*
 * On each tick, picks the plugin resource schedules due at one shared UTC collection time and
 * collects one value per distinct schedule Id through its plugin. Collection is serial or parallel
 * depending on the CollectionStrategy setting. Start and End notifications carrying the due
 * schedules bracket the collection. The values and the full schedule list then go to the analyzer,
 * and its result is queued on the context only when it has metrics or anomalies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Metrics;
using Aggregator.Agent.Metrics;
using Aggregator.Agent.Plugins;
using Aggregator.Agent.Services;
using log4net;

namespace Aggregator.Agent.Workers
{
    /// <summary>
    /// Collects each due schedule through its plugin, analyzes the values and queues the result for the sync.
    /// </summary>
    public class MetricsWorker : AbstractTimerWorker
    {
        private readonly IPluginFactory pluginFactory;

        public MetricsWorker(IPluginFactory pluginFactory)
        {
            this.pluginFactory = pluginFactory;
            TimerInterval = AgentContext.Current.MetricsInterval;
            Name = "Metrics";
            Log = LogManager.GetLogger(typeof(MetricsWorker));
        }

        protected override void OnExecute()
        {
            var collectionTime = DateTime.UtcNow;
            var schedules = AgentContext.Current.PluginResourceSchedules.ToList();
            // A schedule with no next-collection time counts as due; one whose next time is 10:00
            // is due at a 10:00 collection but not at 09:59.
            var due = schedules.Where(each => each.CollectMetricNextAt == null || each.CollectMetricNextAt.Value <= collectionTime).ToList();
            var metrics = new List<CollectedMetric>();

            var notifications = ServiceLocator.Instance.GetService<IWorkerNotificationService>();
            notifications.Broadcast(new WorkerEventArgs(WorkerStateNotification.Start, Worker.Collection, collectionTime) { Schedules = due });
            try
            {
                // Schedules sharing an Id collapse to the first one, so none is collected twice in
                // a run.
                var toCollect = due.GroupBy(each => each.Id).Select(each => each.First()).ToList();
                if (AgentContext.Current.Config.Value("CollectionStrategy", CollectionStrategy.Serial) == CollectionStrategy.Parallel)
                {
                    Parallel.ForEach(toCollect, schedule => Collect(schedule, collectionTime, metrics));
                }
                else
                {
                    toCollect.ForEach(schedule => Collect(schedule, collectionTime, metrics));
                }
            }
            finally
            {
                notifications.Broadcast(new WorkerEventArgs(WorkerStateNotification.End, Worker.Collection, collectionTime) { Schedules = due });
            }

            // The analyzer gets every schedule, not only the due ones, along with this tick's
            // values.
            var result = ServiceLocator.Instance.GetService<IAnalyzer>().Evaluate(collectionTime, metrics, schedules);
            if (result.Metrics.Any() || result.Anomalies.Any())
            {
                AgentContext.Current.AnalyzerResults.Enqueue(result);
            }
            // The metric count can be lower than the due count because of duplicate Ids, missing
            // plugins, exceptions or empty values.
            Log.InfoFormat("Collected {0} of {1} due schedules; {2} metrics and {3} anomalies to report", metrics.Count, due.Count, result.Metrics.Count, result.Anomalies.Count);
        }

        /// <summary>
        /// Collects one schedule. Errors are logged and swallowed, so one failing plugin does not
        /// stop the others. The shared list is locked because Parallel.ForEach may call this from
        /// several threads at once.
        /// </summary>
        private void Collect(PluginResourceSchedule schedule, DateTime collectionTime, List<CollectedMetric> metrics)
        {
            try
            {
                var resource = AgentContext.Current.GetPluginResource(schedule);
                var plugin = resource == null ? null : pluginFactory.Create(resource.PluginName);
                if (plugin == null)
                {
                    Log.WarnFormat("No plugin for schedule {0} ({1})", schedule.Id, schedule.PluginResourceTextKey);
                    return;
                }
                var value = plugin.CollectMetric(resource, schedule);
                // An empty value adds no metric for this schedule.
                if (value.HasValue)
                {
                    lock (metrics)
                    {
                        metrics.Add(new CollectedMetric(schedule.Id, value, collectionTime));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Collecting schedule {0} ({1}, option '{2}') caught an exception: {3}", schedule.Id, schedule.PluginResourceTextKey, schedule.Option, ex.Message);
            }
        }
    }
}

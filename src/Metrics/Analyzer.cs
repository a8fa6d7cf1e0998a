/*
 * Decides, for one collection pass, which collected metrics must be reported and which readings
 * are anomalies, and reschedules every schedule it matches. Each metric is matched to schedules
 * with the same Id that are due, have never been scheduled, or are alertable and see the metric as
 * an anomaly. An anomaly goes into the result. Otherwise, a schedule whose report time has come
 * gets that time moved on. Schedules are changed in place, so the caller's list carries the new
 * collection and report times into the next pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Metrics;
using log4net;

namespace Aggregator.Agent.Metrics
{
    public class Analyzer : IAnalyzer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Analyzer));

        public AnalyzerResult Evaluate(DateTime collectionTime, List<CollectedMetric> collectedMetrics, List<PluginResourceSchedule> schedules)
        {
            var analyzerResult = new AnalyzerResult();

            foreach (var metric in collectedMetrics)
            {
                var needsCollectionAnyway = false;
                // ToArray takes a snapshot of the matching schedules before the loop body changes
                // their next-collection times.
                foreach (var schedule in schedules.Where(s => s.Id == metric.ScheduleId && (s.CollectMetricNextAt == null || s.CollectMetricNextAt.Value <= collectionTime || (s.IsAlertable && s.State.IsAnomaly(metric)))).ToArray())
                {
                    if (schedule.IsAlertable && schedule.State.IsAnomaly(metric))
                    {
                        needsCollectionAnyway = true;
                        // Alertable schedules must carry an AlertThresholdId, since Value throws
                        // on null. The last argument is true only while the state is already
                        // Alert.
                        analyzerResult.Anomalies.Add(new Anomaly(schedule.Id, schedule.AlertThresholdId.Value, metric.TimeStamp, schedule.State.CurrentState == PluginResourceScheduleState.StateType.Alert));
                    }
                    else
                    {
                        // A report is due when none was ever set or its time has passed. With
                        // Frequency 300 and collection at 12:00, the next report becomes 12:05.
                        if (!schedule.ReportMetricNextAt.HasValue || schedule.ReportMetricNextAt.Value <= collectionTime)
                        {
                            needsCollectionAnyway = true;
                            schedule.ReportMetricNextAt = collectionTime.AddSeconds(schedule.Frequency);
                        }
                    }
                    switch (schedule.State.CurrentState)
                    {
                        // Triggered schedules are rechecked one minute later, whatever their
                        // normal frequency.
                        case PluginResourceScheduleState.StateType.Triggered:
                            schedule.CollectMetricNextAt = collectionTime.AddMinutes(1);
                            if (Log.IsDebugEnabled)
                            {
                                Log.DebugFormat("[TRIGGERED] Scheduled <{0}:Option='{1}', Id={2}, ThresholdId={3}> next metric collection for 1 min from {4} at {5}", schedule.PluginResourceTextKey, schedule.Option, schedule.Id, schedule.AlertThresholdId, collectionTime, schedule.CollectMetricNextAt);
                            }
                            break;
                        case PluginResourceScheduleState.StateType.Alert:
                            //schedule to run check up to four times after an hour from the time the alert started
                            var checkInMin = 1;
                            if (AgentContext.Current.EnableAlertCheckDelay)
                            {
                                // Whole hours since the alert began, capped at 4, set the delay.
                                // For example, 2.5 hours gives 2*15+1 = 31 minutes, under an hour
                                // gives 1, and four hours or more give 61. StateChangedAt must be
                                // set for alerting schedules.
                                checkInMin = Math.Min((int)(collectionTime - schedule.State.StateChangedAt.Value).TotalHours, 4) * 15 + 1;
                            }
                            schedule.CollectMetricNextAt = collectionTime.AddMinutes(checkInMin);
                            if (Log.IsDebugEnabled)
                            {
                                Log.DebugFormat("[ALERT] Scheduled <{0}:Option='{1}', Id={2}, ThresholdId={3}> next metric collection for {4} min from {5} at {6}", schedule.PluginResourceTextKey, schedule.Option, schedule.Id, schedule.AlertThresholdId, checkInMin, collectionTime, schedule.CollectMetricNextAt);
                            }
                            break;
                        default:
                            schedule.CollectMetricNextAt = collectionTime.AddSeconds(schedule.Frequency);
                            if (Log.IsDebugEnabled)
                            {
                                Log.DebugFormat("[NORMAL] Scheduled <{0}:Option='{1}', Id={2}, ThresholdId={3}> next metric collection for {4} seconds frequency from {5} at {6}", schedule.PluginResourceTextKey, schedule.Option, schedule.Id, schedule.AlertThresholdId, schedule.Frequency, collectionTime, schedule.CollectMetricNextAt);
                            }
                            break;
                    }
                }
                // A metric is kept when at least one matching schedule flagged it as an anomaly or
                // was due to report it.
                if (needsCollectionAnyway)
                {
                    analyzerResult.Metrics.Add(metric);
                }
            }

            return analyzerResult;
        }
    }
}

/*
 * Holds a schedule for one plugin resource: how often to collect and report, an optional option
 * string, and the alert threshold settings. Each schedule owns one alert state object that reads
 * these settings when a metric is judged.
 */
using System;

namespace Aggregator.Agent.Core
{
    public class PluginResourceSchedule
    {
        public PluginResourceSchedule(int id, string pluginResourceTextKey)
        {
            Id = id;
            PluginResourceTextKey = pluginResourceTextKey;
            // The state keeps a reference to this schedule, so later changes to the alert
            // operator, value or duration apply to the next check without rebuilding the state.
            State = new PluginResourceScheduleState(this);
        }

        public int Id { get; private set; }
        public string PluginResourceTextKey { get; private set; }
        public int Frequency { get; set; }
        public string Option { get; set; }
        public bool IsCustom { get; set; }
        public int? AlertThresholdId { get; set; }
        public int AlertDuration { get; set; }
        public string AlertOperator { get; set; }
        public float AlertValue { get; set; }
        public DateTime? CollectMetricNextAt { get; set; }
        public DateTime? ReportMetricNextAt { get; set; }

        /// <summary>
        /// Only the threshold id decides this; the operator and value are not checked here.
        /// </summary>
        public bool IsAlertable => AlertThresholdId.HasValue;

        internal PluginResourceScheduleState State { get; private set; }
    }
}

/*
 * Tracks, per schedule, whether collected values keep crossing the schedule's threshold, and how
 * long they have done so. IsAnomaly is called with each new metric, compares it using the
 * schedule's operator and value, and moves the state forward or back to Normal. The timestamps
 * come from the metrics themselves, not the clock, so the duration is measured in metric time.
 */
using System;
using Aggregator.Agent.Core.Metrics;

namespace Aggregator.Agent.Core
{
    /// <summary>
    /// Alert state of one threshold of a schedule: Normal, Triggered when a value first crosses the threshold,
    /// Alert once it has crossed for longer than the threshold's duration (seconds).
    /// </summary>
    internal sealed class PluginResourceScheduleState
    {
        internal enum StateType
        {
            Normal,
            Triggered,
            Alert
        }

        private readonly PluginResourceSchedule schedule;

        internal PluginResourceScheduleState(PluginResourceSchedule schedule)
        {
            this.schedule = schedule;
            CurrentState = StateType.Normal;
        }

        internal StateType CurrentState { get; private set; }
        internal DateTime? StateChangedAt { get; private set; }

        /// <summary>
        /// Returns true for every crossing value, whether the state is Triggered or Alert. With
        /// AlertDuration 60, crossings at 10:00:00 and 10:00:30 stay Triggered, one at 10:01:00
        /// reaches Alert, and any non-crossing value resets to Normal. With AlertDuration 0 the
        /// first crossing goes straight through Triggered to Alert in one call.
        /// </summary>
        internal bool IsAnomaly(CollectedMetric metric)
        {
            // A missing value or an unknown operator counts as not crossing, so either one resets
            // the state.
            if (!Crosses(metric.Value))
            {
                ChangeState(StateType.Normal, metric.TimeStamp);
                return false;
            }
            if (CurrentState == StateType.Normal)
            {
                ChangeState(StateType.Triggered, metric.TimeStamp);
            }
            // StateChangedAt always has a value here, because Triggered is only ever entered
            // through ChangeState, which sets it.
            if (CurrentState == StateType.Triggered && (metric.TimeStamp - StateChangedAt.Value).TotalSeconds >= schedule.AlertDuration)
            {
                ChangeState(StateType.Alert, metric.TimeStamp);
            }
            return true;
        }

        private bool Crosses(float? value)
        {
            if (!value.HasValue)
            {
                return false;
            }
            switch (schedule.AlertOperator)
            {
                case "gt": case ">": return value.Value > schedule.AlertValue;
                case "gte": case ">=": return value.Value >= schedule.AlertValue;
                case "lt": case "<": return value.Value < schedule.AlertValue;
                case "lte": case "<=": return value.Value <= schedule.AlertValue;
                case "eq": case "==": return value.Value == schedule.AlertValue;
                case "ne": case "!=": return value.Value != schedule.AlertValue;
                default: return false;
            }
        }

        /// <summary>
        /// The timestamp is updated only on a real change, so repeated calls with the same state
        /// keep the time the state was first entered, which is what the duration is measured from.
        /// </summary>
        private void ChangeState(StateType state, DateTime at)
        {
            if (CurrentState != state)
            {
                CurrentState = state;
                StateChangedAt = at;
            }
        }
    }
}

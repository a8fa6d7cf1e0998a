/*
 * One collected value for a schedule at a timestamp, written as JSON with snake_case names. Value
 * is nullable, so a missing value is sent as JSON null. The private JsonConstructor and setters
 * let Json.NET rebuild it while other code cannot change it.
 */
using System;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core.Metrics
{
    public class CollectedMetric
    {
        [JsonConstructor]
        private CollectedMetric()
        {
        }

        public CollectedMetric(int scheduleId, float? value, DateTime timeStamp)
        {
            ScheduleId = scheduleId;
            Value = value;
            TimeStamp = timeStamp;
        }

        [JsonProperty("schedule_id")]
        public int ScheduleId { get; private set; }

        [JsonProperty("value")]
        public float? Value { get; private set; }

        [JsonProperty("timestamp")]
        public DateTime TimeStamp { get; private set; }
    }
}

/*
 * An anomaly record for one schedule and alert threshold at a time, written as JSON with
 * snake_case names. The private JsonConstructor lets Json.NET create it and fill the private
 * setters while deserializing. Other code creates it through the public constructor, and outside
 * code cannot change it afterwards.
 */
using System;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core.Metrics
{
    public class Anomaly
    {
        [JsonConstructor]
        private Anomaly()
        {
        }

        public Anomaly(int scheduleId, int alertThresholdId, DateTime timeStamp, bool isAlert)
        {
            ScheduleId = scheduleId;
            AlertThresholdId = alertThresholdId;
            TimeStamp = timeStamp;
            IsAlert = isAlert;
        }

        [JsonProperty("schedule_id")]
        public int ScheduleId { get; private set; }

        [JsonProperty("threshold_id")]
        public int AlertThresholdId { get; private set; }

        [JsonProperty("timestamp")]
        public DateTime TimeStamp { get; private set; }

        [JsonProperty("is_alert")]
        public bool IsAlert { get; private set; }
    }
}

/*
 * A monitor check schedule read from JSON, with its target, period and free-form metadata.
 * NextCheckTime is left out of JSON and only holds in-memory state.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core
{
    public class MonitorSchedule
    {
        [JsonProperty("monitor_point_id")]
        public long MonitorPointId { get; set; }

        [JsonProperty("global_schedule_id")]
        public long GlobalScheduleId { get; set; }

        [JsonProperty("service_textkey")]
        public string ServiceTextkey { get; set; }

        [JsonProperty("fqdn")]
        public string Fqdn { get; set; }

        [JsonProperty("ip_type")]
        public string IpType { get; set; }

        [JsonProperty("ip_address")]
        public string IPAddress { get; set; }

        [JsonProperty("period")]
        public int Period { get; set; }

        [JsonProperty("metadata")]
        public Dictionary<string, object> Metadata { get; set; }

        [JsonIgnore]
        public DateTime? NextCheckTime { get; set; }

        /// <summary>
        /// A null Metadata yields a new empty dictionary, so callers need no null check. Entries
        /// added to that dictionary are not kept on the schedule.
        /// </summary>
        public IDictionary<string, object> GetMetadata()
        {
            return Metadata ?? new Dictionary<string, object>();
        }
    }
}

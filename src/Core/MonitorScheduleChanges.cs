/*
 * Monitor schedule changes from JSON: schedules to add or update, and ids to delete. Each list
 * starts empty, so an absent key means none.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core
{
    public class MonitorScheduleChanges
    {
        [JsonProperty("add")]
        public List<MonitorSchedule> Add { get; set; } = new List<MonitorSchedule>();

        [JsonProperty("update")]
        public List<MonitorSchedule> Update { get; set; } = new List<MonitorSchedule>();

        [JsonProperty("delete")]
        public List<long> Delete { get; set; } = new List<long>();
    }
}

/*
 * A batch of ICMP schedule changes from JSON: schedules to add, schedules to update, and ids to
 * delete. Each list starts empty, so an absent key means no change of that kind.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core
{
    public class IcmpNetworkScheduleUpdate
    {
        [JsonProperty("add")]
        public List<IcmpNetworkCheckSchedule> Add { get; set; } = new List<IcmpNetworkCheckSchedule>();

        [JsonProperty("update")]
        public List<IcmpNetworkCheckSchedule> Update { get; set; } = new List<IcmpNetworkCheckSchedule>();

        [JsonProperty("delete")]
        public List<long> Delete { get; set; } = new List<long>();
    }
}

/*
 * One ICMP check schedule read from JSON. IPAddress and NextCheckTime are left out of JSON and
 * only hold in-memory state.
 */
using System;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core
{
    public class IcmpNetworkCheckSchedule
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("fqdn")]
        public string Fqdn { get; set; }

        [JsonProperty("ip_type")]
        public string IpType { get; set; }

        [JsonProperty("frequency")]
        public int Frequency { get; set; }

        [JsonIgnore]
        public System.Net.IPAddress IPAddress { get; set; }

        [JsonIgnore]
        public DateTime? NextCheckTime { get; set; }
    }
}

/*
 * A traceroute target read from JSON with snake_case keys; IpType stays "v4" when the JSON omits
 * it.
 */
using Newtonsoft.Json;

namespace Aggregator.Agent.Core
{
    public class TracerouteSchedule
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("fqdn")]
        public string Fqdn { get; set; }

        [JsonProperty("ip_type")]
        public string IpType { get; set; } = "v4";
    }
}

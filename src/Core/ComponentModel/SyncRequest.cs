/*
 * Defines the body of one sync post as a DataContract with snake_case member names. Every list,
 * and the command results map, starts empty, so callers fill the request by adding to it, and an
 * unfilled one serializes as an empty collection instead of null. Discovery and Facts start null
 * and have EmitDefaultValue false, so they are left out of the output until set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Aggregator.Agent.DEM;
using Aggregator.Agent.Metrics;
using Aggregator.Agent.Services;
using Aggregator.Agent.Workers;

namespace Aggregator.Agent.Core.ComponentModel
{
    /// <summary>
    /// What the agent posts to the cloud in one sync.
    /// </summary>
    [DataContract]
    public class SyncRequest
    {
        [DataMember(Name = "results")]
        public List<AnalyzerResult> Results { get; set; } = new List<AnalyzerResult>();

        [DataMember(Name = "discovery", EmitDefaultValue = false)]
        public Dictionary<string, Dictionary<string, object>> Discovery { get; set; }

        [DataMember(Name = "facts", EmitDefaultValue = false)]
        public SyncFacts Facts { get; set; }

        [DataMember(Name = "top")]
        public List<TopProcess> Top { get; set; } = new List<TopProcess>();

        [DataMember(Name = "dem_results")]
        public List<CheckResult> DemResults { get; set; } = new List<CheckResult>();

        /// <summary>
        /// Each ICMP result is a loose name-to-value map rather than a typed record, written out as
        /// its keys.
        /// </summary>
        [DataMember(Name = "icmp_results")]
        public List<Dictionary<string, object>> IcmpResults { get; set; } = new List<Dictionary<string, object>>();

        [DataMember(Name = "traceroutes")]
        public List<Dictionary<string, object>> Traceroutes { get; set; } = new List<Dictionary<string, object>>();

        [DataMember(Name = "command_results")]
        public Dictionary<string, string> CommandResults { get; set; } = new Dictionary<string, string>();
    }
}

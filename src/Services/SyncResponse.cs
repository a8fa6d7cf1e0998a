/*
 * Groups the schedule lists, schedule changes and string-keyed admin commands carried by one sync
 * reply into a single object that callers read.
 */
using System.Collections.Generic;

using Aggregator.Agent.Core;

namespace Aggregator.Agent.Services
{
    public class SyncResponse
    {
        /// <summary>
        /// Setters are internal, so only code in this assembly fills these properties; a property
        /// never assigned stays null.
        /// </summary>
        public List<PluginResourceSchedule> PluginResourcesSchedules { get; internal set; }

        public List<CounterMeasuresSchedule> CounterMeasuresSchedules { get; internal set; }

        public IDictionary<string, string> AdminCommands { get; internal set; }

        public MonitorScheduleChanges MonitorScheduleChanges { get; internal set; }

        public List<TracerouteSchedule> Traceroutes { get; internal set; }

        public IcmpNetworkScheduleUpdate IcmpNetworkUpdates { get; internal set; }
    }
}

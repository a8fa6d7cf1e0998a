/*
 * Holds the resource, ICMP network check and monitor schedule lists together as one result object.
 */
using Aggregator.Agent.Core;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Aggregator.Agent.Services
{
    public sealed class SchedulesResponse
    {
        public List<PluginResourceSchedule> ResourceSchedules { get; private set; }
        public List<IcmpNetworkCheckSchedule> IcmpNetworkSchedules { get; private set; }
        public List<MonitorSchedule> MonitorSchedules { get; private set; }

        /// <summary>
        /// The lists are stored exactly as passed. The private setters stop reassignment from
        /// outside, but callers can still change what the lists contain.
        /// </summary>
        internal SchedulesResponse(List<PluginResourceSchedule> resourceSchedules, List<IcmpNetworkCheckSchedule> icmp, List<MonitorSchedule> monitor)
        {
            ResourceSchedules = resourceSchedules;
            MonitorSchedules = monitor;
            IcmpNetworkSchedules = icmp;
        }
    }
}

/*
 * Computes physical memory figures for the synthetic Memory metrics: megabytes used, percent free
 * and percent used. Each figure comes from a fresh MemorySnapshot.
 */
using System;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.SystemInfo;

namespace Aggregator.Agent.Plugins.Synthetic
{
    internal sealed class MemoryPerfmonHandler : ISyntheticPerfmonMetricHandler
    {
        private readonly string[] syntheticResources = new string[] { "used_mbytes", "percent_free", "percent_used" };

        public string Category { get { return "Memory"; } }

        public string[] SyntheticResourceTextkeys { get { return syntheticResources; } }

        public float? Collect(PluginResource resource, PluginResourceSchedule schedule)
        {
            // Any text key outside the three listed throws ArgumentException.
            switch (resource.ResourceTextKey)
            {
                case "used_mbytes":
                    return GetMemoryUsedMbytesMetric(resource, schedule.Option);
                case "percent_free":
                    return GetMemoryPercentFreeMetric(resource, schedule.Option);
                case "percent_used":
                    return GetMemoryPercentUsedMetric(resource, schedule.Option);
            }
            throw new ArgumentException("Unknown plugin resource");
        }

        private float GetMemoryUsedMbytesMetric(PluginResource pluginResource, string option = null)
        {
            // Each metric takes its own snapshot, so figures collected in one cycle can come from
            // slightly different moments.
            var memoryInfo = new MemorySnapshot();
            // Used memory is total minus available. For example, 8192 MB total with 3072 MB
            // available gives 5120.
            return memoryInfo.GetTotalMemoryInMB() - memoryInfo.GetPhysicalAvailableInMB();
        }

        private float GetMemoryPercentFreeMetric(PluginResource pluginResource, string option = null)
        {
            var memoryInfo = new MemorySnapshot();
            // The float casts keep the division fractional; 3072 of 8192 MB available gives 37.5.
            return ((float)memoryInfo.GetPhysicalAvailableInMB() / (float)memoryInfo.GetTotalMemoryInMB()) * 100;
        }

        private float GetMemoryPercentUsedMetric(PluginResource pluginResource, string option = null)
        {
            // Percent used is derived from percent free, so the same example reports 62.5.
            var freeMemory = GetMemoryPercentFreeMetric(pluginResource, option);
            return (100 - freeMemory);
        }
    }
}

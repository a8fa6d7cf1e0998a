/*
 * Supplies the synthetic percent_used_space metric for a LogicalDisk instance by reading the "%
 * Free Space" counter and taking its complement.
 */
using System;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;

namespace Aggregator.Agent.Plugins.Synthetic
{
    internal class LogicalDiskPerfmonHandler : ISyntheticPerfmonMetricHandler
    {
        private const string DiskFreeSpaceLabel = "% Free Space";

        private readonly string[] textkeys = new string[] { "percent_used_space" };

        public string Category { get { return "LogicalDisk"; } }

        public string[] SyntheticResourceTextkeys { get { return textkeys; } }

        public float? Collect(PluginResource resource, PluginResourceSchedule schedule)
        {
            switch (resource.ResourceTextKey)
            {
                case "percent_used_space":
                    {
                        const PerfCacheFlags perfCacheFlags = PerfCacheFlags.WaitIfNew | PerfCacheFlags.PerformMap;
                        // The schedule's option is the LogicalDisk counter instance to read.
                        var options = new PerfCounterOptions(Category, DiskFreeSpaceLabel, schedule, perfCacheFlags, schedule.Option);
                        var freeDiskPercentage = PerfCounterCache.Instance.ReadNextValue(ref options);
                        // A missing reading stays null instead of being reported as 100 percent
                        // used.
                        if (!freeDiskPercentage.HasValue)
                            return null;
                        // A free-space reading of 35 reports 65 percent used.
                        return 100 - freeDiskPercentage;
                    }
            }
            // Text keys other than percent_used_space are rejected.
            throw new ArgumentException("Unknown plugin resource");
        }
    }
}

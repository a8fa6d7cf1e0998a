/*
 * Reports one process's working set as a percentage of total physical memory. The schedule's
 * option names the Process counter instance. That instance is checked against the category's
 * current instance names before a counter is opened. The counter is read after a one-second pause
 * and then disposed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.SystemInfo;

namespace Aggregator.Agent.Plugins.Synthetic
{
    internal sealed class ProcessPerfmonHandler : ISyntheticPerfmonMetricHandler
    {
        private readonly string[] syntheticResources = new string[] { "percent_memory" };

        public string Category { get { return "Process"; } }

        public string[] SyntheticResourceTextkeys { get { return syntheticResources; } }

        public float? Collect(PluginResource resource, PluginResourceSchedule schedule)
        {
            switch (resource.ResourceTextKey)
            {
                case "percent_memory":
                    if (resource == null)
                    {
                        throw new ArgumentNullException("resource");
                    }
                    // An empty or missing option is rejected before any counter work.
                    if (string.IsNullOrEmpty(schedule.Option))
                    {
                        throw new ArgumentNullException("option");
                    }
                    return GetProcessPercentMemoryMetric(resource, schedule.Option);
            }
            throw new ArgumentException("Unknown plugin resource");
        }

        private float? GetProcessPercentMemoryMetric(PluginResource pluginResource, string option)
        {
            var memoryInfo = new MemorySnapshot();
            var totalSystemMemory = Convert.ToSingle(memoryInfo.GetTotalMemoryInMB());
            const string memResource = "Working Set";
            // A total of zero returns 0 instead of dividing by zero.
            if (totalSystemMemory == 0)
            {
                return 0;
            }
            // GetCategories enumerates every category to find Process, and its absence is reported
            // as an exception.
            PerformanceCounterCategory category = PerformanceCounterCategory.GetCategories().FirstOrDefault(c => c.CategoryName == Category);
            if (category == null)
            {
                throw new Exception("Failed to retrieve the performance counter category for '" + Category + "'");
            }
            string[] names = category.GetInstanceNames();
            // The match is exact and case-sensitive, and an unknown instance throws instead of
            // returning null.
            if (!names.Any(n => n == option))
            {
                throw new Exception("No process option " + option + " exists");
            }
            // A new counter is created and disposed on each call, and the sleep makes every call
            // take at least one second.
            using (var processMemoryCounter = new PerformanceCounter(Category, memResource, option))
            {
                //first read is always 0 - bug in perfmon
                Thread.Sleep(1000);
                var processMemoryUsage = processMemoryCounter.NextValue();
                // The byte count is divided by MemorySnapshot.MB to match the total's unit, then
                // by the total. A working set of one sixteenth of memory yields 6.25.
                return (processMemoryUsage / MemorySnapshot.MB / totalSystemMemory) * 100;
            }
        }
    }
}

/*
 * Reports process metrics by process name. Discovery lists the distinct names of running
 * processes. Collection takes a name from schedule.Option and answers the running-status and count
 * resources directly from the process list. Any other resource is read from the Process
 * performance counter category through the shared PerfCounterCache, using the resource label as
 * the counter name, and % Processor Time is rescaled by ProcessorInformation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.Core.SystemInfo;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class ProcessPlugin : IPlugin
    {
        private static readonly ILog MetricsLog = LogManager.GetLogger("MetricLogger");
        private static readonly ILog DiscoveryLog = LogManager.GetLogger("DiscoveryLogger");
        private const string StatusResource = "running_status";
        private const string CountResource = "count";
        private const string ProcessCategory = "Process";

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            DiscoveryLog.Debug("Performing 'ProcessPlugin' Discovery");
            // SortedSet drops duplicate names, so five instances of one program appear once, and
            // returns names in sorted order.
            var names = new SortedSet<string>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // ProcessName throws InvalidOperationException if the process exited after
                    // GetProcesses took its snapshot.
                    names.Add(process.ProcessName);
                }
                catch (InvalidOperationException)
                {
                    DiscoveryLog.DebugFormat("ProcessPlugin - process {0} exited while being listed", process.Id);
                }
            }
            return new Dictionary<string, object> { { "options", names.ToArray() } };
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return new Dictionary<string, string>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            var option = schedule.Option;
            if (string.IsNullOrEmpty(option))
            {
                MetricsLog.ErrorFormat("ProcessPlugin collect metric: no process name for label {0}", pluginResource.Label);
                throw new ArgumentException("Option argument is null");
            }

            // Lookup by name without the extension, as ProcessName reports it; an empty array
            // means none is running.
            var processes = Process.GetProcessesByName(option);
            switch (pluginResource.ResourceTextKey)
            {
                case StatusResource:
                    // Returns 1 if at least one instance runs and 0 otherwise; neither status nor
                    // count treats zero processes as an error.
                    return processes.Length > 0 ? 1 : 0;
                case CountResource:
                    return processes.Length;
            }
            if (processes.Length == 0)
            {
                MetricsLog.WarnFormat("ProcessPlugin - process '{0}' is not running", option);
                return null;
            }

            // Windows names the first instance after the process; Mono names each instance "<pid>/<name>".
            var pid = processes.Min(each => each.Id);
            var instance = new PerformanceCounterCategory(ProcessCategory).GetInstanceNames()
                .FirstOrDefault(each => each == option || each.StartsWith(pid + "/")) ?? option;
            var perfCounterOptions = new PerfCounterOptions(ProcessCategory, pluginResource.Label, schedule, PerfCacheFlags.WaitIfNew, instance);
            var value = PerfCounterCache.Instance.ReadNextValue(ref perfCounterOptions);
            // Only % Processor Time is rescaled; other counters and a null read pass through
            // unchanged.
            return value.HasValue && pluginResource.Label == "% Processor Time" ? ProcessorInformation.Instance.Scale(value.Value) : value;
        }
    }
}

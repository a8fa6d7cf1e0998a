/*
 * Serves Windows performance counters as metrics through three sources, tried in order. The first
 * is real counters read through PerfCounterCache. The second is PowerShell Get-Counter for the
 * app-pool category when that category is absent and the agent context allows it. The third is
 * synthetic handlers keyed by category. Discover reports the instance options and min/max ranges
 * the resource can use, and it throws NotSupportedException when no source can serve the counter.
 * CollectMetric logs every failure and returns null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.Plugins.Synthetic;
using log4net;
using Aggregator.Agent.Core.SystemInfo;
using Aggregator.Agent.InformationProviders;

namespace Aggregator.Agent.Plugins
{
    public class PerformanceMonitorPlugin : IPlugin
    {
        private static readonly ILog DiscoveryLog = LogManager.GetLogger("DiscoveryLogger");
        private static readonly ILog MetricLog = LogManager.GetLogger("MetricLogger");

        /// <summary>
        /// Handlers are keyed by the unmapped category. They compute values for resources that have
        /// no real counter.
        /// </summary>
        readonly Dictionary<string, ISyntheticPerfmonMetricHandler> syntheticHandlers = new Dictionary<string, ISyntheticPerfmonMetricHandler>
        {
            {"Memory", new MemoryPerfmonHandler()},
            {"Process", new ProcessPerfmonHandler()},
            {"Server", new ServerPerfmonHandler()},
            {"LogicalDisk", new LogicalDiskPerfmonHandler()}
        };

        /// <summary>
        /// These memory labels get a range of zero to total physical memory in Discover.
        /// </summary>
        readonly string[] memoryMaxResources = new[] { "Used MBytes", "Available MBytes" };

        readonly LogicalDiskInformationProvider logicalDiskProvider = new LogicalDiskInformationProvider();

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            DiscoveryLog.Debug("Performing 'Perfmon Plugin' Discovery");
            string category = pluginResource.Category;
            string resource = pluginResource.Label;
            // The raw names are kept as defaults so that discovery continues with them if mapping
            // fails.
            var mappedCategory = pluginResource.Category;
            var mappedResource = pluginResource.Label;
            try
            {
                mappedCategory = PerfMapper.Instance.Map(pluginResource.Category);
                mappedResource = PerfMapper.Instance.Map(pluginResource.Label);
            }
            catch (Exception e)
            {
                DiscoveryLog.ErrorFormat("Perfmon Plugin caught an exception during mapping: {0}", e.Message);
                mappedCategory = pluginResource.Category;
                mappedResource = pluginResource.Label;
            }
            // The category is found by exact name using the mapped category, so this lookup
            // depends on the result of PerfMapper.
            var perfCategory = PerformanceCounterCategory.GetCategories().FirstOrDefault(c => c.CategoryName == mappedCategory);
            if (perfCategory != null)
            {
                // The resource is accepted if the real counter exists or a synthetic handler lists
                // this resource key.
                if (!PerformanceCounterCategory.CounterExists(mappedResource, mappedCategory) &&
                    !HasHandler(pluginResource))
                    throw new NotSupportedException(string.Format("Performance Counter \\{0}\\{1} does not exist", category, resource));

                var results = new Dictionary<string, object>();
                var instanceNames = perfCategory.GetInstanceNames();
                DiscoveryLog.DebugFormat("Perfmon Plugin discovered resource option for {0} ({1}): {2}", mappedCategory, mappedResource, string.Join(",", instanceNames));
                // LogicalDisk instances get metadata objects instead of plain names. An instance
                // whose lookup throws is logged and left out, and a null result is skipped.
                if (pluginResource.Category == "LogicalDisk")
                {
                    List<LogicalDiskResourceMetadata> metadata = new List<LogicalDiskResourceMetadata>();
                    foreach (var instanceName in instanceNames)
                    {
                        try
                        {
                            LogicalDiskResourceMetadata m = logicalDiskProvider.GetDiskMetadata(instanceName);
                            if (m != null) { metadata.Add(m); };
                        }
                        catch (Exception ex)
                        {
                            DiscoveryLog.ErrorFormat("Failed to retrieve metadata for LogicaDisk instance: {0}! {1}", instanceName, ex.ToString());
                        }
                    }
                    results.Add("options", metadata.ToArray());
                }
                else
                {
                    results.Add("options", instanceNames);
                }

                // The memory check uses the raw category in lowercase, so it does not depend on
                // mapping.
                if (category.ToLower().Equals("memory") && memoryMaxResources.Contains(pluginResource.Label))
                {
                    MemorySnapshot snapshot = new MemorySnapshot();
                    results.Add("min_max", new[] { 0F, snapshot.GetTotalMemoryInMB() });
                }
                else if (pluginResource.IsPercentUnit)
                {
                    // A category with no instances gets one 0–100 pair; otherwise every instance
                    // name maps to its own 0–100 pair.
                    if (instanceNames.Length == 0)
                    {
                        results.Add("min_max", new[] { 0F, 100F });
                    }
                    else
                    {
                        var map = new Dictionary<string, object>();
                        foreach (var instanceName in instanceNames)
                        {
                            map.Add(instanceName, new[] { 0F, 100F });
                        }
                        results.Add("min_max", map);
                    }
                }
                return results;
            }
            else
            {
                DiscoveryLog.DebugFormat("No performance category {0} (mapped = {1}); current culture -> {2}", category, mappedCategory, System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            }
            // This fallback runs only when the category was not found above.
            if (Constants.PERFMON_CATEGORY_APP_POOL == category && AgentContext.Current.ReadAppPoolFromPowershell)
            {
                List<string> foundInstances = GetInstancesFrom(category, pluginResource.Label);
                if (foundInstances.Count > 0)
                {
                    var results = new Dictionary<string, object>();
                    string[] discoveredInstanceNames = foundInstances.ToArray();
                    DiscoveryLog.DebugFormat("PerfmonPlugin: discovered instances {0} for category {1}", string.Join(",", discoveredInstanceNames), category);
                    results.Add("options", discoveredInstanceNames);
                    // PowerShell-discovered instances get an empty range map.
                    results.Add("min_max", new Dictionary<string, object>());
                    return results;
                }
            }
            throw new NotSupportedException(string.Format("Performance Counter \\{0}\\{1} does not exist", category, resource));
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return new Dictionary<String, String>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            var category = pluginResource.Category;
            var option = schedule.Option;

            try
            {
                // Existence is checked with the raw names, not the mapped ones.
                if (PerformanceCounterCategory.Exists(category) && PerformanceCounterCategory.CounterExists(pluginResource.Label, category))
                {
                    return GetCounterValue(category, pluginResource.Label, schedule, option);
                }

                // The PowerShell route is taken only when the category does not exist locally.
                if (Constants.PERFMON_CATEGORY_APP_POOL == category && AgentContext.Current.ReadAppPoolFromPowershell && !PerformanceCounterCategory.Exists(category))
                {
                    return CollectFromPowershell(pluginResource, option);
                }

                ISyntheticPerfmonMetricHandler handler;
                // If a category has no real counter and no handler, a warning is logged and null
                // is returned.
                if (!syntheticHandlers.TryGetValue(pluginResource.Category, out handler))
                {
                    MetricLog.WarnFormat("Missing handler for Category {0} ResourceTextkey {1}",
                        pluginResource.Category,
                        pluginResource.ResourceTextKey);
                    return null;
                }
                return handler.Collect(pluginResource, schedule);
            }
            catch (Exception ex)
            {
                // Every failure on any of the three routes ends here as a logged null.
                MetricLog.ErrorFormat("Perfmon Plugin - CollectMetric category {0} label {1} option {2} caught an exception: {3}",
                    pluginResource.Category,
                    pluginResource.Label,
                    option == null ? "<None>" : option,
                    ex.Message);
                return null;
            }

        }

        List<string> GetInstancesFrom(string category, string counter)
        {
            DiscoveryLog.DebugFormat("GetInstancesFrom category {0} counter {1}", category, counter);

            List<string> results = new List<string>();
            try
            {
                // The category and counter are passed as script parameters instead of being joined
                // into the text. The filter keeps paths that contain the counter name.
                string command = "param($category, $counter) (get-counter -ListSet $category).PathsWithInstances | Where-Object ";
                command += "{ $_ -like \"*$counter*\" }";

                using (var powershell = PowerShell.Create())
                {
                    powershell.AddScript(command).AddParameter("category", category).AddParameter("counter", counter);
                    var psResults = powershell.Invoke();
                    if (psResults.Count > 0)
                    {
                        foreach (PSObject psObject in psResults)
                        {
                            // A path like "\Category(inst)\Counter" splits into "",
                            // "Category(inst)" and "Counter", and the text between the
                            // parentheses, "inst", becomes the instance name.
                            var fields = psObject.ToString().Split('\\');
                            results.Add(fields[1].Split('(')[1].Split(')')[0]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiscoveryLog.ErrorFormat("GetInstancesFrom caught an exception: {0}", ex.Message);
                // Any failure clears names already collected, so the caller sees an empty list.
                results.Clear();
            }

            return results;
        }

        float? CollectFromPowershell(PluginResource resource, string option)
        {
            MetricLog.DebugFormat("CollectFromPowershell category {0} counter {1} instance {2}", resource.Category, resource.Label, option.PrettyNull());

            try
            {
                // A null option reads "\Category\Label"; an option "x" reads "\Category(x)\Label".
                string counterPath = option == null
                    ? string.Format("\\{0}\\{1}", resource.Category, resource.Label)
                    : string.Format("\\{0}({1})\\{2}", resource.Category, option, resource.Label);
                string command = "param($counterPath) (Get-Counter -Counter $counterPath).CounterSamples.CookedValue";
                using (var powershell = PowerShell.Create())
                {
                    powershell.AddScript(command).AddParameter("counterPath", counterPath);
                    var results = powershell.Invoke<float?>();
                    if (results.Count > 0)
                    {
                        // Only the first sample's cooked value is returned.
                        return results[0];
                    }

                    return null;
                }
            }
            catch (Exception ex)
            {
                MetricLog.ErrorFormat("CollectFromPowershell caught an exception: {0}", ex.Message);
                return null;
            }
        }

        private float? GetCounterValue(string category, string resource, PluginResourceSchedule schedule, string option = null)
        {
            try
            {
                MetricLog.DebugFormat("Perfmon Plugin: Getting metric for {0} {1}", category, resource);
                // The flags are passed to the cache together with the schedule and option; the
                // cache reads the next value and may update counterOptions through the ref
                // argument.
                const PerfCacheFlags cacheFlags = PerfCacheFlags.WaitIfNew | PerfCacheFlags.PerformMap;
                var counterOptions = new PerfCounterOptions(category, resource, schedule, cacheFlags, option);

                var value = PerfCounterCache.Instance.ReadNextValue(ref counterOptions);
                if (value == null)
                {
                    return null;
                }

                if ("% Processor Time" == resource)
                {
                    // Processor time for Process and Windows Service counters goes through
                    // ProcessorInformation.Scale before it is returned.
                    if (category == "Process" || category == "Windows Service")
                    {
                        return ProcessorInformation.Instance.Scale(value.Value);
                    }
                }
                return value;
            }
            catch (Exception ex)
            {
                MetricLog.ErrorFormat("Perfmon Plugin GetCounterValue caught an exception category {0} resource {1}: {2}", category, resource, ex.Message);
                return null;
            }
        }

        private bool HasHandler(PluginResource resource)
        {
            ISyntheticPerfmonMetricHandler handler;
            if (!syntheticHandlers.TryGetValue(resource.Category, out handler))
            {
                return false;
            }
            // A category handler claims only the resource keys in its SyntheticResourceTextkeys.
            return handler.SyntheticResourceTextkeys.Contains(resource.ResourceTextKey);
        }
    }
}

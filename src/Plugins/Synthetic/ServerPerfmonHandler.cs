/*
 * Sums network traffic over every Network Interface counter instance for the synthetic Server
 * metrics. Per-second metrics add each instance's current rate from the shared counter cache.
 * Monthly metrics add each instance's raw counter and pass the sum to CacheBandwidthResults. That
 * method keeps a JSON state file per text key in the agent cache directory and turns successive
 * raw sums into a running total for the current month.
 */
using System;
using System.Diagnostics;
using System.IO;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using Newtonsoft.Json;
using Aggregator.Agent.Context;

namespace Aggregator.Agent.Plugins.Synthetic
{
    internal sealed class ServerPerfmonHandler : ISyntheticPerfmonMetricHandler
    {
        public string Category { get { return "Server"; } }

        public string[] SyntheticResourceTextkeys { get { return syntheticResources; } }

        public float? Collect(PluginResource resource, PluginResourceSchedule schedule)
        {
            var networkInterfaceCategory = new PerformanceCounterCategory(NetworkInterfaceConstants.Category);
            var networkInterfaceInstances = networkInterfaceCategory.GetInstanceNames();

            // A null instance list gives no reading; an empty one gives 0 further down.
            if (networkInterfaceInstances == null)
            {
                return null;
            }

            switch (resource.ResourceTextKey)
            {
                case "bytes_received_per_month":
                case "bytes_transmitted_per_month":
                    return GetBytesPerMonthMetric(resource, schedule, networkInterfaceInstances);
                case "bytes_transmitted_per_sec":
                case "bytes_received_per_sec":
                    return GetBytesPerSecMetric(resource, schedule, networkInterfaceInstances);
            }
            throw new ArgumentException("Unknown plugin resource");
        }

        private readonly string[] syntheticResources = new string[]
        { "bytes_received_per_month", "bytes_transmitted_per_month", "bytes_transmitted_per_sec", "bytes_received_per_sec" };

        private float? GetBytesPerSecMetric(PluginResource pluginResource, PluginResourceSchedule schedule, string[] networkInterfaceInstances)
        {
            //gets the bytes transmitted / sec or the bytes received per sec.

            double newSize = 0;
            // Sent is the default counter; only the received text key switches to the received
            // counter.
            var counter = NetworkInterfaceConstants.BytesSentPerSec;
            if ("bytes_received_per_sec" == pluginResource.ResourceTextKey)
            {
                counter = NetworkInterfaceConstants.BytesReceivedPerSec;
            }
            for (var i = 0; i < networkInterfaceInstances.Length; i++)
            {
                var instanceName = networkInterfaceInstances[i];

                var performanceCounterOptions = new PerfCounterOptions(NetworkInterfaceConstants.Category, counter, schedule, PerfCacheFlags.WaitIfNew, instanceName);
                var counterValue = PerfCounterCache.Instance.ReadNextValue(ref performanceCounterOptions);
                // Instances without a value are skipped instead of failing the sum.
                if (counterValue.HasValue)
                {
                    newSize += counterValue.Value;
                }
            }

            return (float)newSize;
        }

        private float? GetBytesPerMonthMetric(PluginResource pluginResource, PluginResourceSchedule schedule, string[] networkInterfaceInstances)
        {
            //gets the total bytes either sent or received.

            double newSize = 0;
            // The raw value of these rate counters is a cumulative byte count. Summing RawValue
            // therefore gives total bytes across interfaces, not a rate.
            var counter = NetworkInterfaceConstants.BytesSentPerSec;
            if ("bytes_received_per_month" == pluginResource.ResourceTextKey)
            {
                counter = NetworkInterfaceConstants.BytesReceivedPerSec;
            }

            for (var i = 0; i < networkInterfaceInstances.Length; i++)
            {
                var instanceName = networkInterfaceInstances[i];

                var performanceCounterOptions = new PerfCounterOptions(NetworkInterfaceConstants.Category, counter, schedule, PerfCacheFlags.None, instanceName);
                var performanceCounter = PerfCounterCache.Instance.Get(ref performanceCounterOptions);
                newSize += performanceCounter.RawValue;
            }

            return CacheBandwidthResults(newSize, pluginResource.ResourceTextKey);
        }

        /// <summary>
        /// Turns a raw cumulative sum into this month's total. A rising sum adds its increase: with
        /// a stored total of 5000 and a last sum of 10000, a new sum of 12000 gives 7000. A falling
        /// sum, as after a counter reset, adds the whole new sum and keeps the stored time, so 300
        /// gives 5300. When the stored time lies in an earlier month, the stored total is
        /// subtracted, so 7000 becomes 2000, and the time becomes now.
        /// </summary>
        private float CacheBandwidthResults(double bytes, string resourcetextkey)
        {
            Bandwidth bw = null;
            var home_dir = AgentContext.CacheDirectory;
            string bwfile = Path.Combine(home_dir, string.Format("{0}.json", resourcetextkey));

            // No state file means a first sample, whose total is the raw sum itself.
            if (File.Exists(bwfile))
            {
                bw = JsonConvert.DeserializeObject<Bandwidth>(File.ReadAllText(bwfile));
            }

            var now = new Bandwidth
            {
                last_time = DateTime.Now,
                last_counter = bytes,
                resource = resourcetextkey
            };

            if (bw != null)
            {
                if (now.last_counter >= bw.last_counter)
                {
                    now.total_bytes = bw.total_bytes + (now.last_counter - bw.last_counter);
                }
                else
                {
                    now.last_time = bw.last_time;
                    now.total_bytes = now.last_counter + bw.total_bytes;
                }

            }
            else
            {
                now.total_bytes = now.last_counter;
            }

            if (bw != null)
            {
                if (bw.last_time.Month != DateTime.Now.Month || bw.last_time.Year != DateTime.Now.Year)
                {
                    //new month, so reset the total bytes and the start time
                    now.last_time = DateTime.Now;
                    now.total_bytes -= bw.total_bytes;
                }
            }

            // The file is rewritten on every call and is the only state carried between calls.
            // Local time is used throughout.
            File.WriteAllText(bwfile, JsonConvert.SerializeObject(now));
            return (float)now.total_bytes;
        }

        /// <summary>
        /// Persisted as JSON, with these property names as the keys in the file.
        /// </summary>
        private class Bandwidth
        {
            public DateTime last_time { get; set; }

            public double last_counter { get; set; }

            public double total_bytes { get; set; }

            public string resource { get; set; }
        }

        /// <summary>
        /// Counter category and counter names shared by both sums.
        /// </summary>
        private static class NetworkInterfaceConstants
        {
            internal const string Category = "Network Interface";
            internal const string BytesReceivedPerSec = "Bytes Received/sec";
            internal const string BytesSentPerSec = "Bytes Sent/sec";
        }
    }
}

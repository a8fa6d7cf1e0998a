/*
 * RunningService holds the display name of one service. RunningServiceInfo maps process ids to
 * running services and rebuilds that map on each Update.
 */
using System;
using System.Collections.Generic;
using System.Management;
using log4net;

namespace Aggregator.Agent.Core.SystemInfo
{
    internal sealed class RunningService
    {
        internal string DisplayName { get; set; }
    }

    /// <summary>
    /// The running Windows services by process id (WMI Win32_Service); the last good table stays when a query fails.
    /// </summary>
    internal sealed class RunningServiceInfo
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RunningServiceInfo));

        private Dictionary<int, RunningService> services = new Dictionary<int, RunningService>();

        /// <summary>
        /// With updateNow false, the table stays empty until the first Update.
        /// </summary>
        internal RunningServiceInfo(bool updateNow)
        {
            if (updateNow)
            {
                Update();
            }
        }

        internal Dictionary<int, RunningService> Update()
        {
            try
            {
                // The new table is filled separately and assigned only after the whole query
                // succeeds, so a table handed out earlier is never half filled.
                var table = new Dictionary<int, RunningService>();
                using (var searcher = new ManagementObjectSearcher("SELECT DisplayName, ProcessId FROM Win32_Service WHERE State = 'Running'"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject service in results)
                    {
                        var pid = Convert.ToInt32(service["ProcessId"]);
                        // Process id 0 is skipped. When several services share one process, the
                        // first one enumerated keeps the entry.
                        if (pid != 0 && !table.ContainsKey(pid))
                        {
                            table[pid] = new RunningService { DisplayName = (string)service["DisplayName"] };
                        }
                    }
                }
                services = table;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("RunningServiceInfo could not query the running services: {0}", ex.Message);
            }
            // The live dictionary is returned, so callers share the same instance until the next
            // successful Update replaces it.
            return services;
        }
    }
}

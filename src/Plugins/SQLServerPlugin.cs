/*
 * Reads SQL Server performance counters. Discovery uses the ISQLServerInformationProvider resolved
 * once in the constructor: it offers database names for the Databases category, and otherwise the
 * category's sub-instances or, if there are none, the server instances. Collection turns
 * schedule.Option, a server instance and an optional counter instance joined by
 * SqlConstants.InstanceSeparator, into a counter category name for that server instance. It then
 * checks that the counter exists and reads it through PerfCounterCache; lookup and read errors
 * give null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.InformationProviders;
using Aggregator.Agent.Services;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class SQLServerPlugin : IPlugin
    {
        private const string DatabasesCategory = "Databases";
        private static readonly ILog DiscoveryLog = LogManager.GetLogger("DiscoveryLogger");
        private static readonly ILog MetricLog = LogManager.GetLogger("MetricLogger");
        private readonly ISQLServerInformationProvider sqlServerInformationProvider;

        public SQLServerPlugin()
        {
            // Resolved from the service locator at construction, so the plugin cannot be built
            // before that service is registered; a null lookup fails here instead of at first use.
            sqlServerInformationProvider = ServiceLocator.Instance.GetService<ISQLServerInformationProvider>();
            if (sqlServerInformationProvider == null)
                throw new ArgumentNullException("sqlServerInformationProvider");
        }

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            DiscoveryLog.DebugFormat("Performing 'SQLServer Plugin' Discovery for category {0}", pluginResource.Category);
            var results = new Dictionary<string, object>();
            // Category is compared verbatim, case-sensitively, with "Databases".
            if (pluginResource.Category == DatabasesCategory)
            {
                results.Add("options", sqlServerInformationProvider.GetDatabases().ToArray());
                return results;
            }

            // The category is mapped to its counter category name before its sub-metrics are
            // requested.
            var subInstances = sqlServerInformationProvider.GetSubMetrics(PerfMapper.Instance.Map(pluginResource.Category)).ToArray();
            // Sub-instances are used when there are any; an empty result falls back to listing
            // server instances.
            results.Add("options", subInstances.Length > 0 ? subInstances : sqlServerInformationProvider.GetInstances().ToArray());
            return results;
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return new Dictionary<string, string>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            // A missing option throws rather than returning null, so a bad schedule surfaces as an
            // error, unlike the counter failures below.
            if (string.IsNullOrEmpty(schedule.Option))
            {
                MetricLog.ErrorFormat("SQLServer Plugin collect metric: no instance option for category {0} label {1}", pluginResource.Category, pluginResource.Label);
                throw new ArgumentException("Option argument is null");
            }

            var counterOptions = ToCounterOptions(pluginResource, schedule);
            MetricLog.DebugFormat("SQLServer Plugin: reading {0}\\{1} instance {2}", counterOptions.Category, counterOptions.Counter, counterOptions.Instance.PrettyNull());
            try
            {
                // CounterExists also throws when the category itself does not exist; that case
                // lands in the catch and returns null as well.
                if (!PerformanceCounterCategory.CounterExists(counterOptions.Counter, counterOptions.Category))
                {
                    MetricLog.WarnFormat("SQLServer Plugin: no counter {0}\\{1}", counterOptions.Category, counterOptions.Counter);
                    return null;
                }
                // Reads through the shared cache with the WaitIfNew and PerformMap flags set in
                // ToCounterOptions.
                return PerfCounterCache.Instance.ReadNextValue(ref counterOptions);
            }
            catch (Exception ex)
            {
                MetricLog.ErrorFormat("SQLServer Plugin caught an exception reading {0}\\{1} instance {2}: {3}",
                    counterOptions.Category, counterOptions.Counter, counterOptions.Instance.PrettyNull(), ex.Message);
                return null;
            }
        }

        internal static PerfCounterOptions ToCounterOptions(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            // A limit of 2 keeps any further separators inside the counter instance; an option
            // with no separator yields a null counter instance.
            var parts = schedule.Option.Split(new[] { SqlConstants.InstanceSeparator }, 2);
            var category = PerfMapper.Instance.Map(pluginResource.Category);
            // The default instance uses the plain plugin-name prefix, and a named instance gets
            // "MSSQL$<name>"; e.g. option "SALES<separator>tempdb" with a category mapping to
            // "Databases" gives category "MSSQL$SALES:Databases" and instance "tempdb".
            var sqlCategory = parts[0] == SqlConstants.DEFAULT_MSSQL_SERVER_INSTANCE
                ? string.Format("{0}:{1}", Constants.PLUGIN_SQL_SERVER, category)
                : string.Format("MSSQL${0}:{1}", parts[0], category);
            return new PerfCounterOptions(sqlCategory, pluginResource.Label, schedule,
                PerfCacheFlags.WaitIfNew | PerfCacheFlags.PerformMap, parts.Length > 1 ? parts[1] : null);
        }
    }
}

/*
 * Reports patch counts and the days since the last update, all from PatchesService. The
 * constructor builds the list of lowercase security severity names, leaving out None. Discover
 * offers that list as options for the security_updates resource, and CollectMetric checks the
 * schedule option against it before asking for the count.
 */
using System;
using System.Collections.Generic;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Extensions;
using Aggregator.Agent.Core.Plugins;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class PatchPlugin : IPlugin
    {
        private const string SecurityUpdates = "security_updates";
        private const string ImportantUpdatesCount = "important";
        private const string OptionalUpdatesCount = "optional";
        private const string LastUpdateDays = "last_update_days";
        /// <summary>
        /// This holds every SecurityUpdatesSeverity name except None, in lowercase, and is filled
        /// once by the constructor.
        /// </summary>
        private readonly string[] DiscoveryOptions;
        private static readonly ILog Log = LogManager.GetLogger("MetricLogger");

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            if (pluginResource == null)
            {
                throw new ArgumentNullException("pluginResource");
            }

            Log.Debug("Performing 'Patch Plugin' Discovery");
            var discovery = new Dictionary<string, object>();

            switch (pluginResource.ResourceTextKey)
            {
                // Only security_updates gets options; every other key gets an empty dictionary.
                case SecurityUpdates:
                    discovery.Add("options", DiscoveryOptions);
                    break;
            }

            return discovery;
        }

        public PatchPlugin()
        {
            var generated = Enum.GetValues(typeof(SecurityUpdatesSeverity));
            // The array is one shorter than the enum so that None can be skipped without leaving
            // an empty slot.
            DiscoveryOptions = new string[generated.Length - 1];

            var i = 0;
            foreach (SecurityUpdatesSeverity securityUpdatesSeverity in generated)
            {
                if (securityUpdatesSeverity == SecurityUpdatesSeverity.None)
                    continue;
                DiscoveryOptions[i++] = securityUpdatesSeverity.ToString().ToLower();
            }
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return new Dictionary<String, String>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            var option = schedule.Option;

            Log.DebugFormat("Patch Plugin: Collecting Metric for {0}", pluginResource.ResourceTextKey);
            var service = PatchesService.Instance;
            switch (pluginResource.ResourceTextKey)
            {
                case SecurityUpdates:
                    // Only security_updates breaks out of the switch to the severity parsing
                    // below; every other known key returns directly from its case.
                    if (option == null)
                    {
                        var error = string.Format("Patches Plugin 'Security Updates' is missing an option; allowed values: {0}",
                            string.Join(",", DiscoveryOptions));
                        Log.Error(error);
                        throw new ArgumentException(error, "option");
                    }
                    break;
                case ImportantUpdatesCount:
                    return service.GetBrowseableUpdate(UpdatesCountTypes.Important);
                case OptionalUpdatesCount:
                    return service.GetBrowseableUpdate(UpdatesCountTypes.Optional);
                case LastUpdateDays:
                    return service.GetLastUpdateDays(DateTime.UtcNow);
                default:
                    throw new ArgumentOutOfRangeException("pluginResource",
                        string.Format("Patch Plugin: resource '{0}' unknown", pluginResource.ResourceTextKey));
            }

            // Parsing ignores case and passes None as the fallback. A result of None is rejected,
            // so the option "none" is refused as well as unparsable text.
            var severity = Enum<SecurityUpdatesSeverity>.ParseIgnoringCase(option, SecurityUpdatesSeverity.None);
            if (severity == SecurityUpdatesSeverity.None)
            {
                var error = string.Format("Patches Plugin Option '{0}' is invalid for 'Security Updates'; allowed values: {1}",
                    option, string.Join(",", DiscoveryOptions));
                Log.Error(error);
                throw new ArgumentException(error, "option");
            }

            return service.GetSecurityCount(severity);
        }
    }
}

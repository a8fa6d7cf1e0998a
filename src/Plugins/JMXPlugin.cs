/*
 * Reads JMX metrics through the Tomcat JMX proxy. The resource text key selects the MBean domain
 * and the attribute path. Discovery and collection both hand off to TomcatJmxPlugin, using
 * connection settings from TomcatPlugin.ConfigOf. Unlike TomcatJmxPlugin, which is fixed to the
 * Catalina domain, this plugin also reaches the java.lang domain.
 */
using System;
using System.Collections.Generic;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Extensions;
using Aggregator.Agent.Core.Plugins;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class JMXPlugin : IPlugin
    {
        private static readonly ILog Log = LogManager.GetLogger("MetricLogger");

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            Log.Debug("Performing 'JMX Plugin' Discovery");
            string attributeKey;
            // Splits off the first segment as the domain selector and keeps the rest; e.g.
            // "jvm.Memory.HeapMemoryUsage.used" gives domain java.lang and attributeKey
            // "Memory.HeapMemoryUsage.used".
            var domain = DomainOf(pluginResource, out attributeKey);
            return TomcatJmxPlugin.DiscoverMBeans(GetConfig(pluginResource), domain, attributeKey);
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return TomcatPlugin.ConfigOf(pluginResource);
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            string attributeKey;
            var domain = DomainOf(pluginResource, out attributeKey);
            // schedule.Option names the MBean; an empty option lets ReadMBean accept the type's
            // only MBean.
            return TomcatJmxPlugin.ReadMBean(GetConfig(pluginResource), domain, attributeKey, schedule.Option);
        }

        // ResourceTextKey: <server|jvm>.<MBean type>.<attribute>[.<composite key>]
        private static string DomainOf(PluginResource pluginResource, out string attributeKey)
        {
            // A limit of 2 keeps later dots inside attributeKey; a key without a dot yields a null
            // attributeKey.
            var parts = pluginResource.ResourceTextKey.Split(new[] { '.' }, 2);
            attributeKey = parts.Length > 1 ? parts[1] : null;
            // Case-insensitive parse with None as the fallback, so an unknown prefix falls through
            // the switch to the throw.
            switch (Enum<JmxQueryMode>.ParseIgnoringCase(parts[0], JmxQueryMode.None))
            {
                case JmxQueryMode.Server:
                    return TomcatJmxPlugin.Catalina;
                case JmxQueryMode.Jvm:
                    return "java.lang";
            }
            throw new ArgumentOutOfRangeException(string.Format("JMX resource '{0}' unknown", pluginResource.ResourceTextKey));
        }
    }
}

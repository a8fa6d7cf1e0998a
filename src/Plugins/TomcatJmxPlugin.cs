/*
 * Reads MBean attributes through Tomcat's manager JMX proxy over HTTP. MBeans asks the proxy for
 * every MBean of a domain and type and extracts the names from its text reply, and discovery
 * offers those names as options. ReadMBean picks one MBean by name, asks the proxy for one
 * attribute and an optional composite key, and parses the number after the last " = ". These
 * static helpers serve both this plugin, which is fixed to the Catalina domain, and JMXPlugin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class TomcatJmxPlugin : IPlugin
    {
        internal const string Catalina = "Catalina";
        private const string JmxProxy = "/manager/jmxproxy?";
        private static readonly ILog Log = LogManager.GetLogger("MetricLogger");

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            Log.Debug("Performing 'Tomcat JMX Plugin' Discovery");
            return DiscoverMBeans(GetConfig(pluginResource), Catalina, pluginResource.ResourceTextKey);
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return TomcatPlugin.ConfigOf(pluginResource);
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            return ReadMBean(GetConfig(pluginResource), Catalina, pluginResource.ResourceTextKey, schedule.Option);
        }

        internal static Dictionary<string, object> DiscoverMBeans(Dictionary<string, string> config, string domain, string attributeKey)
        {
            // Only the segment before the first dot, the MBean type, is used; e.g.
            // "ThreadPool.currentThreadCount" queries type ThreadPool.
            return new Dictionary<string, object> { { "options", MBeans(config, domain, attributeKey.Split('.')[0]).ToArray() } };
        }

        // attributeKey: <MBean type>.<attribute>[.<composite key>]; option: the MBean name as Discover offers it (quotes are dropped on the way).
        internal static float? ReadMBean(Dictionary<string, string> config, string domain, string attributeKey, string option)
        {
            try
            {
                var key = attributeKey.Split('.');
                // Single throws when no name matches or, with an empty option, when the type has
                // more than one MBean; both cases are caught and give null.
                var mbean = MBeans(config, domain, key[0])
                    .Single(n => string.IsNullOrEmpty(option) || n.Replace("\"", "") == option.Replace("\"", ""));
                var answer = TomcatPlugin.Fetch(config, JmxProxy + "get=" + Uri.EscapeDataString(mbean) + "&att=" + Uri.EscapeDataString(key[1])
                    + (key.Length > 2 ? "&key=" + Uri.EscapeDataString(key[2]) : ""));
                // Any reply not starting with OK is turned into an exception carrying its first
                // line.
                if (!answer.StartsWith("OK"))
                    throw new InvalidOperationException(answer.Split('\n')[0].Trim());
                // The value is the text after the last " = "; e.g. a reply ending in "maxThreads =
                // 200" yields 200, and invariant culture fixes the decimal point.
                return float.Parse(answer.Substring(answer.LastIndexOf(" = ", StringComparison.Ordinal) + 3).Trim(), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("JMX proxy could not read '{0}' of {1} MBean '{2}': {3}", attributeKey, domain, option, ex.Message);
                return null;
            }
        }

        private static IEnumerable<string> MBeans(Dictionary<string, string> config, string domain, string type)
        {
            // The ",*" pattern matches every MBean of the type. "\r" is removed first so "\n\n"
            // finds block breaks in CRLF replies, only blocks starting with "Name: " are kept, and
            // Substring(6) strips that prefix from each block's first line.
            return TomcatPlugin.Fetch(config, JmxProxy + "qry=" + Uri.EscapeDataString(domain + ":type=" + type + ",*"))
                .Replace("\r", "")
                .Split(new[] { "\n\n" }, StringSplitOptions.None)
                .Where(block => block.StartsWith("Name: "))
                .Select(block => block.Split('\n')[0].Substring(6));
        }
    }
}

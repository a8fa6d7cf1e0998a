/*
 * Reads Tomcat status values from the manager status page in XML form. ConfigOf finds host, port
 * and credentials in the agent config. Fetch performs an HTTP GET with Basic authentication and is
 * shared with the JMX plugins. Discover and CollectMetric each fetch and parse the status page
 * anew, offering or reading attributes of named elements, with the resource text key in the form
 * <element>.<attribute>.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class TomcatPlugin : IPlugin
    {
        private const string StatusPage = "/manager/status?XML=true";
        private static readonly ILog Log = LogManager.GetLogger("MetricLogger");

        internal static Dictionary<string, string> ConfigOf(PluginResource pluginResource)
        {
            // The config text key is used when set, otherwise the category text key; a missing
            // config entry gives an empty dictionary, so Fetch falls back to its defaults.
            var key = !string.IsNullOrWhiteSpace(pluginResource.ConfigTextKey) ? pluginResource.ConfigTextKey : pluginResource.CategoryTextKey;
            return AgentContext.Current.Config.Value(key, (Dictionary<string, string>)null) ?? new Dictionary<string, string>();
        }

        internal static string Fetch(Dictionary<string, string> config, string pathAndQuery)
        {
            string host, port, user, password;
            // Defaults are localhost and port 8080; a missing user or password stays null, which
            // concatenates as empty text.
            if (!config.TryGetValue("host", out host)) host = "localhost";
            if (!config.TryGetValue("port", out port)) port = "8080";
            config.TryGetValue("user", out user);
            config.TryGetValue("password", out password);
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // Basic credentials are base64 of "user:password"; e.g. user "a" and password "b"
                // encode "a:b".
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                // DownloadString throws on connection or HTTP errors; Discover lets these
                // propagate, while CollectMetric turns them into null.
                return client.DownloadString(string.Format("http://{0}:{1}{2}", host, port, pathAndQuery));
            }
        }

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            Log.Debug("Performing 'Tomcat Plugin' Discovery");
            var element = pluginResource.ResourceTextKey.Split('.')[0];
            var status = XDocument.Parse(Fetch(GetConfig(pluginResource), StatusPage));
            // Offers the name, with surrounding quotes trimmed, of every element that is, or
            // contains, an element of the requested type.
            var options = status.Root.Descendants()
                .Where(e => e.Attribute("name") != null && e.DescendantsAndSelf(element).Any())
                .Select(e => e.Attribute("name").Value.Trim('"'))
                .ToArray();
            return new Dictionary<string, object> { { "options", options } };
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return ConfigOf(pluginResource);
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            try
            {
                var key = pluginResource.ResourceTextKey.Split('.');
                var status = XDocument.Parse(Fetch(GetConfig(pluginResource), StatusPage));
                // With an empty option the whole document is searched; otherwise the scope is the
                // first element whose trimmed name equals the option, and throws if none matches.
                var scope = string.IsNullOrEmpty(schedule.Option)
                    ? status.Root
                    : status.Root.Descendants().First(e => ((string)e.Attribute("name") ?? "").Trim('"') == schedule.Option);
                // Takes the first element of the named type, scope included, that has the
                // attribute; e.g. key "a.b" reads attribute b of the first a element.
                var value = scope.DescendantsAndSelf(key[0]).Select(e => (string)e.Attribute(key[1])).First(v => v != null);
                return float.Parse(value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Tomcat Plugin could not read '{0}' for '{1}': {2}", pluginResource.ResourceTextKey, schedule.Option, ex.Message);
                return null;
            }
        }
    }
}

/*
 * Builds the agent context in two stages. Load reads the settings JSON from the home directory,
 * reads ServerKey from the product registry key and creates the cache directory.
 * LoadFromCloudOnDiscovery depends on both the ServerKey and the Config that Load sets: it asks
 * the cloud service for the base config and overlays its settings onto that Config. If the cloud
 * returns null, the context comes back unchanged.
 */
using System.IO;
using System.Linq;
using Aggregator.Agent.Services;
using log4net;
using Newtonsoft.Json.Linq;

namespace Aggregator.Agent.Context
{
    /// <summary>
    /// Loads the context from the settings file beside the exe and the server key from the registry;
    /// on discovery, refreshes the settings and plugin resources from the cloud's base config.
    /// </summary>
    public sealed class DefaultAgentContextLoader : IAgentContextLoader
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultAgentContextLoader));

        internal const string SettingsFileName = "settings.json";

        public AgentContext Load(AgentContext context)
        {
            var path = Path.Combine(AgentContext.HomeDirectory, SettingsFileName);
            // A missing file gives an empty object, so every Value lookup returns its default. A
            // malformed file makes JObject.Parse throw out of Load.
            context.Config = new AgentConfig(File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject());
            Log.InfoFormat("Loaded settings from {0}", path);

            using (var key = AgentContext.OpenProductKey(false))
            {
                // An absent product key gives a null ServerKey, and so does a value that is not a
                // string, because of the "as" cast.
                context.ServerKey = key == null ? null : key.GetValue("ServerKey") as string;
            }
            Directory.CreateDirectory(AgentContext.CacheDirectory);
            return context;
        }

        public AgentContext LoadFromCloudOnDiscovery(AgentContext context)
        {
            var baseConfig = ServiceLocator.Instance.GetService<ICloudService>().GetBaseConfig(context.ServerKey);
            if (baseConfig == null)
            {
                Log.Warn("Could not retrieve base config from cloud; keeping the current one");
                return context;
            }
            if (baseConfig.Settings != null)
            {
                // Each cloud setting overwrites the same key read from the file. Keys found only
                // in the file keep their file value.
                baseConfig.Settings.ToList().ForEach(each => context.Config.Set(each.Key, each.Value));
            }
            // The plugin resources are assigned as the cloud sends them, so a null there clears
            // the previous ones.
            context.PluginResources = baseConfig.PluginResources;
            return context;
        }
    }
}

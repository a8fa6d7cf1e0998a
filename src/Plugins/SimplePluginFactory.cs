/*
 * Hands out one shared plugin instance per name. The instance is resolved from the dependency
 * registry on first request and cached. The lock makes the check and insert atomic across threads.
 */
using System;
using System.Collections.Generic;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class SimplePluginFactory : IPluginFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SimplePluginFactory));

        private readonly Dictionary<string, IPlugin> plugins = new Dictionary<string, IPlugin>();

        public IPlugin Create(string name)
        {
            try
            {
                lock (plugins)
                {
                    if (!plugins.ContainsKey(name))
                    {
                        plugins[name] = DependencyRegistry.Resolve<IPlugin>(name);
                    }
                    return plugins[name];
                }
            }catch (Exception e)
            {
                // Failures are logged and return null without caching anything, so the next call
                // for that name retries.
                Log.Error(e);
            }
            return null;
        }
    }
}

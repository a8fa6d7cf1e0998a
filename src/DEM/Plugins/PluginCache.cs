/*
 * Plugin registry filled by scanning this assembly for concrete AbstractPlugin types.
 */
using System.Reflection;
using Aggregator.Agent.DEM;

namespace Aggregator.Agent.DEM.Plugins
{
    internal class PluginCache : GenericCachingFactory<AbstractPlugin>
    {
        internal PluginCache()
            : base(Assembly.GetExecutingAssembly())
        {
        }
    }
}

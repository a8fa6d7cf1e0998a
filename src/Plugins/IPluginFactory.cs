/*
 * Contract for creating a plugin instance from a name string.
 */
using Aggregator.Agent.Core.Plugins;

namespace Aggregator.Agent.Plugins
{
    public interface IPluginFactory
    {
        IPlugin Create(string name);
    }
}

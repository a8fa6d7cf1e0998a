/*
 * Contract for a plugin: discover details of a resource, give its configuration as string pairs,
 * and collect a nullable metric value for a schedule.
 */
using System.Collections.Generic;

namespace Aggregator.Agent.Core.Plugins
{
    public interface IPlugin
    {
        Dictionary<string, object> Discover(PluginResource pluginResource);
        Dictionary<string, string> GetConfig(PluginResource pluginResource);
        float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule);
    }
}

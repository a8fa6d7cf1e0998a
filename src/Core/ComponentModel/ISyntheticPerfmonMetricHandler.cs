/*
 * Computes a nullable metric for a plugin resource and schedule of its category, matched by
 * resource textkeys.
 */
namespace Aggregator.Agent.Core.ComponentModel
{
    public interface ISyntheticPerfmonMetricHandler
    {
        string Category { get; }
        string[] SyntheticResourceTextkeys { get; }
        float? Collect(PluginResource resource, PluginResourceSchedule schedule);
    }
}

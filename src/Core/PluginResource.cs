/*
 * Describes one measurable resource of a plugin and derives its lookup keys from the plugin name
 * and resource key; beyond those computed properties it only holds data.
 */
namespace Aggregator.Agent.Core
{
    public class PluginResource
    {
        public string PluginName { get; set; }
        public string Category { get; set; }
        public string CategoryTextKey { get; set; }
        public string Label { get; set; }
        public string ResourceTextKey { get; set; }
        public string Unit { get; set; }
        public bool RequiresOptionTextField { get; set; }

        /// <summary>
        /// The two parts are joined with a dot, so PluginName "disk" and ResourceTextKey "free"
        /// give "disk.free".
        /// </summary>
        public string TextKey => string.Format("{0}.{1}", PluginName, ResourceTextKey);

        public string ConfigTextKey => PluginName;

        public bool IsPercentUnit => Unit == "percent" || Unit == "%";
    }
}

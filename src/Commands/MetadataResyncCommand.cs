/*
 * Handles "metadata_resync" by calling Conductor.RebuildMetadata on the calling thread. It ignores
 * the argument and returns null.
 */
using Aggregator.Agent.Core.Commands;
using Aggregator.Agent.DEM.Plugins;

namespace Aggregator.Agent.Commands
{
    public class MetadataResyncCommand : ICommand
    {
        [CacheKey]
        public string Name
        {
            get
            {
                return "metadata_resync";
            }
        }

        public string Process(string commandArg = null)
        {
            Conductor.RebuildMetadata();
            return null;
        }
    }
}

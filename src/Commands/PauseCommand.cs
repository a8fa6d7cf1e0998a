/*
 * Handles "pause" by setting PauseSyncTill on the shared agent context to the current UTC time
 * plus the argument in seconds. Process returns null.
 */
using System;
using Aggregator.Agent.Core.Commands;
using Aggregator.Agent.DEM.Plugins;
using Aggregator.Agent.Context;

namespace Aggregator.Agent.Commands
{
    public class PauseCommand : ICommand
    {
        [CacheKey]
        public string Name
        {
            get { return "pause"; }
        }

        public string Process(string commandArg = null)
        {
            if (!String.IsNullOrEmpty(commandArg))
            {
                // Example: "30" gives now plus 30 seconds. A null or empty argument leaves the
                // value unchanged, and a non-integer throws FormatException out of Process.
                AgentContext.Current.PauseSyncTill = DateTime.UtcNow.AddSeconds(int.Parse(commandArg));
            }

            return null;
        }
    }
}

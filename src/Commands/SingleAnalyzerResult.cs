/*
 * Handles "single_result" by setting SyncSingleAnalyzerResultTill on the agent context to the
 * current UTC time plus the argument in seconds. Process returns null.
 */
using Aggregator.Agent.Core.Commands;
using Aggregator.Agent.DEM.Plugins;
using Aggregator.Agent.Context;
using System;

namespace Aggregator.Agent.Commands
{
    public class SingleAnalyzerResult : ICommand
    {
        [CacheKey]
        public string Name
        {
            get { return "single_result"; }
        }

        public string Process(string commandArg = null)
        {
            if (!String.IsNullOrEmpty(commandArg))
            {
                // Example: "60" sets it to one minute from now. An empty argument skips this line,
                // and a non-integer throws FormatException, which is not caught here.
                AgentContext.Current.SyncSingleAnalyzerResultTill = DateTime.UtcNow.AddSeconds(int.Parse(commandArg));
            }

            return null;
        }
    }
}

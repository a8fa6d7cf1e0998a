/*
 * Answers the "log_request" command with the last N rendered messages held by the in-memory
 * appender named AgentLogMemoryAppender on the root logger, serialized as a JSON string array. N
 * is parsed from the argument. If the hierarchy or appender is absent, nothing is returned from
 * the inner block. A null or non-numeric argument throws, which is logged at error level. In every
 * failing case the caller gets an empty JSON array.
 */
using System;
using System.Linq;
using script = System.Management.Automation;
using Aggregator.Agent.Core.Commands;
using Aggregator.Agent.Context;
using Aggregator.Agent.Services;
using log4net;
using Aggregator.Agent.DEM.Plugins;
using Newtonsoft.Json;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace Aggregator.Agent.Commands
{
    public class LogRequestCommand: ICommand
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LogRequestCommand));
        // The name of the appender used to record logs that should be sent back to the cloud for diagnostic purposes.
        private const string MemoryAppenderName = "AgentLogMemoryAppender";

        [CacheKey]
        public string Name => "log_request";

        public string Process(string commandArg = null)
        {
            try
            {
                var hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
                if (hierarchy != null)
                {
                    var cacheAppender = hierarchy.Root.GetAppender(MemoryAppenderName) as MemoryAppender;
                    if (cacheAppender != null)
                    {
                        var numArg = Int32.Parse(commandArg);
                        var events = cacheAppender.GetEvents();
                        // Skip keeps the tail of the buffer: with 10 events and N = 3 it skips 7
                        // and takes the last 3. If N exceeds the count, the negative skip skips
                        // nothing and all events come back.
                        var logs = events.Skip(events.Length - numArg).Take(numArg).Select(e => e.RenderedMessage).ToArray();
                        return JsonConvert.SerializeObject(logs);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.ErrorFormat("Unable to Process LogRequestCommand: {0}", ex.Message);
            }

            // Serializes to "[]", so callers always receive valid JSON.
            return JsonConvert.SerializeObject(new string[] {});
        }
    }
}

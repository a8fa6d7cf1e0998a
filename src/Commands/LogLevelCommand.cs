/*
 * Handles the "log_level" command by turning a level name into a log4net level, setting it on the
 * root logger of the default repository and raising that repository's configuration-changed event.
 * Process always returns null. An unknown name changes nothing, and any exception is logged at
 * debug level instead of being rethrown.
 */
using Aggregator.Agent.Core.Commands;
using Aggregator.Agent.DEM.Plugins;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace Aggregator.Agent.Commands
{
    /// <summary>
    /// Instructs the agent to change its log level.
    /// </summary>
    public class LogLevelCommand : ICommand
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LogLevelCommand));

        /// <summary>
        /// String name of the command.
        /// </summary>
        [CacheKey]
        public string Name => "log_level";

        /// <summary>
        /// The default comparer is case-sensitive, so "Debug" or "INFO" match nothing. "warning"
        /// maps to log4net Warn and "critical" maps to Error.
        /// </summary>
        private static readonly Dictionary<string, Level> LogLevelMapping = new Dictionary<string, Level>
        {
            {"debug", Level.Debug},
            {"info", Level.Info},
            {"warning", Level.Warn},
            {"critical", Level.Error}
        };

        /// <summary>
        /// Sets the root log level named by the argument.
        /// </summary>
        public string Process(string commandArg = null)
        {
            try
            {
                // A null argument makes ContainsKey throw ArgumentNullException, which the catch
                // below logs.
                if (LogLevelMapping.ContainsKey(commandArg))
                {
                    // If the repository is not a Hierarchy, this cast throws InvalidCastException,
                    // which is also absorbed by the catch.
                    var h = (Hierarchy)LogManager.GetRepository();
                    if (h != null)
                    {
                        h.Root.Level = LogLevelMapping[commandArg];
                        h.RaiseConfigurationChanged(EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Unable to Process LogLevelCommand : " + ex.Message);
            }
            return null;
        }
    }
}

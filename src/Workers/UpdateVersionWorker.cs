/*
 * Calls the agent update service on each tick and logs the status it returns; the tick interval
 * comes from the UpdateCheckInterval setting.
 */
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Services;
using log4net;

namespace Aggregator.Agent.Workers
{
    /// <summary>
    /// Asks the update service on its interval whether a newer agent is offered.
    /// </summary>
    internal sealed class UpdateVersionWorker : AbstractTimerWorker
    {
        public UpdateVersionWorker()
        {
            // The fallback of 86400000 ms is 24 hours.
            TimerInterval = AgentContext.Current.Config.Value("UpdateCheckInterval", 86400000);
            Name = "UpdateVersion";
            Log = LogManager.GetLogger(typeof(UpdateVersionWorker));
        }

        protected override void OnExecute()
        {
            var status = ServiceLocator.Instance.GetService<IAgentUpdateService>().Update();
            Log.InfoFormat("Agent update: {0}", status);
        }
    }
}

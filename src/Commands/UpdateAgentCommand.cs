using Aggregator.Agent.Core.Commands;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.DEM.Plugins;
using System.Timers;
using Services = Aggregator.Agent.Services;

namespace Aggregator.Agent.Commands
{
    public sealed class UpdateAgentCommand : ICommand
    {
        [CacheKey]
        public string Name
        {
            get { return "update_agent"; }
        }

        public string Process(string commandArg = null)
        {
            // We need the cloud to send back a fast response, so we queue a user workitem which forces an update in the background.
            System.Threading.ThreadPool.QueueUserWorkItem(x =>
            {
                // Runs after Process has returned, so the caller never learns whether the service
                // was found or the update succeeded.
                var updateSvc = Services.ServiceLocator.Instance.GetService<IAgentUpdateService>();
                updateSvc.Update();
            });

            return null;
        }
    }
}

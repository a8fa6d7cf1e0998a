/*
 * Runs discovery on a timer or on demand: it reloads the agent context from the cloud, calls
 * Discover on each resource's plugin, and stores the answers, keyed by resource text key, in the
 * context's DiscoveryResults. Start and End notifications bracket every run, and End is sent even
 * after a failure. When digital experience is on, it also keeps the first connected WLAN interface
 * from a fresh query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.SystemInfo;
using Aggregator.Agent.Plugins;
using Aggregator.Agent.Services;
using log4net;

namespace Aggregator.Agent.Workers
{
    /// <summary>
    /// Refreshes the base config and asks each resource's plugin what it can collect; the results go with the next sync.
    /// </summary>
    public class DiscoveryWorker : AbstractTimerWorker
    {
        private readonly IPluginFactory pluginFactory;

        public DiscoveryWorker(IPluginFactory pluginFactory)
        {
            this.pluginFactory = pluginFactory;
            TimerInterval = AgentContext.Current.DiscoveryInterval;
            Name = "Discovery";
            Log = LogManager.GetLogger(typeof(DiscoveryWorker));
        }

        public WlanQueryResult LastSSIDQuery { get; private set; }

        public void InitialStart()
        {
            // Runs one discovery on the calling thread before the timer starts.
            OnExecute();
            Start();
        }

        public void MetadataResync()
        {
            OnExecute();
        }

        protected override void OnExecute()
        {
            var notifications = ServiceLocator.Instance.GetService<IWorkerNotificationService>();
            notifications.Broadcast(new WorkerEventArgs(WorkerStateNotification.Start, Worker.Discovery));
            try
            {
                ServiceLocator.Instance.GetService<IAgentContextLoader>().LoadFromCloudOnDiscovery(AgentContext.Current);
                var results = new Dictionary<string, Dictionary<string, object>>();
                // ToList copies the resource list first, so the loop works on its own list.
                foreach (var resource in AgentContext.Current.PluginResources.ToList())
                {
                    var plugin = pluginFactory.Create(resource.PluginName);
                    // A resource whose plugin the factory cannot create gets no entry in the
                    // results.
                    if (plugin == null)
                    {
                        continue;
                    }
                    try
                    {
                        // A null answer becomes an empty dictionary, so the flag can still be
                        // added; a throwing plugin drops only its own resource.
                        var result = plugin.Discover(resource) ?? new Dictionary<string, object>();
                        result["requires_option_text_field"] = resource.RequiresOptionTextField;
                        results[resource.TextKey] = result;
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Discovery of {0} caught an exception: {1}", resource.TextKey, ex.Message);
                    }
                }
                // The whole dictionary is replaced, so resources no longer discovered disappear; a
                // failure before this point keeps the previous results.
                AgentContext.Current.DiscoveryResults = results;
                Log.InfoFormat("Discovered {0} resources", results.Count);

                if (AgentContext.Current.DigitalExperience)
                {
                    using (var query = new WlanQuery())
                    {
                        LastSSIDQuery = query.QueryConnectedInterfaces().FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Discovery caught an exception: {0}", ex.Message);
            }
            finally
            {
                notifications.Broadcast(new WorkerEventArgs(WorkerStateNotification.End, Worker.Discovery));
            }
        }
    }
}

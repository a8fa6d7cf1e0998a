using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Aggregator.Agent.Commands;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.DEM;
using Aggregator.Agent.Metrics;
using Aggregator.Agent.Services;
using log4net;

namespace Aggregator.Agent.Workers
{
    /// <summary>
    /// Posts what the other workers queued to the cloud and applies the cloud's answer. What a failed sync carried goes with the next one.
    /// </summary>
    public class SyncWorker : IWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SyncWorker));

        private readonly object Lock = new object();
        private Timer timer;
        private bool stopped;
        /// <summary>
        /// Holds everything the cloud has not yet acknowledged and survives failed syncs.
        /// </summary>
        private SyncRequest pending = new SyncRequest();

        public void Initialize()
        {
            timer = new Timer(AgentContext.Current.SyncInterval);
            timer.Elapsed += OnTimedSyncEvent;
            timer.AutoReset = false;
            try
            {
                // Results backed up by an earlier run that never synced are resent ahead of new
                // ones.
                pending.Results.AddRange(LocalStorageService.Instance.GetBackedUpAnalyzerResults());
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Unable to read backed up results: {0}", ex.Message);
            }
        }

        public void Start()
        {
            Log.Info("Start Sync Worker");
            stopped = false;
            timer.Start();
        }

        public void Stop()
        {
            Log.Info("Stop Sync Worker");
            lock (Lock)
            {
                // Set under the lock, so a running sync finishes, but the next elapsed event
                // returns without re-arming the timer.
                stopped = true;
                timer.Stop();
            }
        }

        public void OnTimedSyncEvent(object source, ElapsedEventArgs e)
        {
            lock (Lock)
            {
                // Returning before the try skips the finally, so a stopped worker's timer stays
                // off.
                if (stopped)
                {
                    return;
                }
                try
                {
                    // While paused the finally still re-arms the timer, so syncing resumes on its
                    // own after PauseSyncTill.
                    if (DateTime.UtcNow < AgentContext.Current.PauseSyncTill)
                    {
                        Log.InfoFormat("Sync paused till {0:u}", AgentContext.Current.PauseSyncTill);
                        return;
                    }
                    Sync();
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Sync caught an exception: {0}", ex.Message);
                }
                finally
                {
                    // The one-shot timer is re-armed after every attempt, even a failed one. The
                    // interval counts from the end of the previous sync, and syncs never overlap.
                    timer.Start();
                }
            }
        }

        private void Sync()
        {
            var context = AgentContext.Current;
            AnalyzerResult result;
            // Queues are drained into pending before sending, so items queued during the request
            // go with the next sync.
            while (context.AnalyzerResults.TryDequeue(out result))
            {
                pending.Results.Add(result);
            }
            TopAverageResult top;
            while (context.TopAverageResults.TryDequeue(out top))
            {
                pending.Top.AddRange(top.Results);
            }
            List<CheckResult> checks;
            while ((checks = DigitalExperienceService.Instance.DequeueCheckResult()) != null)
            {
                pending.DemResults.AddRange(checks);
            }
            pending.IcmpResults.AddRange(IcmpNetworkService.Instance.DequeueResults());
            pending.Traceroutes.AddRange(TracerouteService.Instance.DequeueResults());
            // New discovery data replaces unsent data; null keeps the unsent data.
            pending.Discovery = context.DiscoveryResults ?? pending.Discovery;
            context.DiscoveryResults = null;

            // Until SyncSingleAnalyzerResultTill, only the oldest pending result is sent and the
            // rest wait. The other lists are passed as the pending lists themselves, not copies.
            var request = new SyncRequest
            {
                Results = DateTime.UtcNow < context.SyncSingleAnalyzerResultTill ? pending.Results.Take(1).ToList() : pending.Results.ToList(),
                Discovery = pending.Discovery,
                Top = pending.Top,
                DemResults = pending.DemResults,
                IcmpResults = pending.IcmpResults,
                Traceroutes = pending.Traceroutes,
                CommandResults = pending.CommandResults,
                Facts = new SyncFacts()
            };
            request.Facts.AddWindowsFacts();

            var response = ServiceLocator.Instance.GetService<ICloudService>().Sync(context.ServerKey, request);
            // Each result is written to local storage only once, guarded by IsBackedUp. Everything
            // else stays in pending for the next attempt.
            if (response == null)
            {
                pending.Results.Where(each => !each.IsBackedUp).ToList().ForEach(each =>
                {
                    each.IsBackedUp = true;
                    LocalStorageService.Instance.BackupAnalyzerResult(each);
                });
                Log.WarnFormat("Sync failed; {0} results kept for the next sync", pending.Results.Count);
                return;
            }
            // Only results that were actually sent lose their backup and leave pending. In
            // single-result mode the rest stay.
            request.Results.Where(each => each.IsBackedUp).ToList().ForEach(LocalStorageService.Instance.DeleteAnalyzerResultBackup);
            pending.Results.RemoveAll(request.Results.Contains);
            // The fresh request drops top, DEM, ICMP, traceroute, command and discovery data; only
            // unsent analyzer results carry over.
            pending = new SyncRequest { Results = pending.Results };
            Log.InfoFormat("Synced {0} results, {1} still queued", request.Results.Count, pending.Results.Count);
            // Runs after pending is reset, so command answers from this response go out with the
            // next sync.
            Apply(response);
        }

        private void Apply(SyncResponse response)
        {
            if (response.PluginResourcesSchedules != null)
            {
                AgentContext.Current.PluginResourceSchedules = response.PluginResourcesSchedules;
            }
            if (response.MonitorScheduleChanges != null)
            {
                MonitorScheduleManager.Instance.ProcessFromCloud(response.MonitorScheduleChanges);
            }
            // Countermeasure schedules are ignored unless EnableCounterMeasures is set.
            if (response.CounterMeasuresSchedules != null && AgentContext.Current.EnableCounterMeasures)
            {
                CounterMeasuresService.Instance.Run(response.CounterMeasuresSchedules);
            }
            if (response.IcmpNetworkUpdates != null)
            {
                IcmpNetworkService.Instance.Update(response.IcmpNetworkUpdates);
            }
            if (response.Traceroutes != null)
            {
                TracerouteService.Instance.Schedule(response.Traceroutes);
            }
            if (response.AdminCommands != null)
            {
                var factory = ServiceLocator.Instance.GetService<ICommandFactory>();
                foreach (var command in response.AdminCommands)
                {
                    RunCommand(factory, command.Key, command.Value);
                }
            }
        }

        private void RunCommand(ICommandFactory factory, string name, string argument)
        {
            // Each command has its own try, so one failure does not stop the rest.
            try
            {
                var command = factory.Create(name);
                if (command == null)
                {
                    Log.WarnFormat("Unknown command {0}", name);
                    return;
                }
                Log.InfoFormat("Running command {0} '{1}'", name, argument);
                var answer = command.Process(argument);
                if (answer != null)
                {
                    // The same command name twice keeps the latest answer; a null answer sends
                    // nothing.
                    pending.CommandResults[name] = answer;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Command {0} '{1}' caught an exception: {2}", name, argument, ex.Message);
            }
        }
    }
}

using System;
using System.Linq;
using Aggregator.Agent.Commands;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.Metrics;
using Aggregator.Agent.Metrics;
using Aggregator.Agent.Services;
using Aggregator.Agent.Workers;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aggregator.Agent.Tests
{
    public class SyncAndCommandTests
    {
        private static SyncWorker NewSyncWorker(CloudListener cloud)
        {
            // The agent is pointed at the listener before the worker is resolved.
            Agent.Load(cloud);
            var worker = DependencyRegistry.Resolve<SyncWorker>();
            worker.Initialize();
            return worker;
        }

        private static JObject LastSync(CloudListener cloud)
        {
            return JObject.Parse(cloud.Requests.Last(r => r.Item1 == "sync").Item3);
        }

        [Fact]
        public void ResultsOfAFailedSyncAreBackedUpAndGoWithTheNextGoodOneAfterARestart()
        {
            using (var cloud = new CloudListener())
            {
                var worker = NewSyncWorker(cloud);
                var result = new AnalyzerResult();
                result.Metrics.Add(new CollectedMetric(4, 1, DateTime.UtcNow));
                AgentContext.Current.AnalyzerResults.Enqueue(result);

                // No answer for "sync" is configured yet, so this sync fails and the result is
                // backed up.
                worker.OnTimedSyncEvent(null, null);
                worker.Stop();
                Assert.True(result.IsBackedUp);

                cloud.Answers["sync"] = "{}";
                // A new worker stands in for a restart. Its first sync, syncs[1], carries the
                // backed-up result, and the next sync does not resend it.
                var restarted = NewSyncWorker(cloud);
                restarted.OnTimedSyncEvent(null, null);
                restarted.OnTimedSyncEvent(null, null);
                restarted.Stop();

                var syncs = cloud.Requests.Where(r => r.Item1 == "sync").Select(r => JObject.Parse(r.Item3)).ToList();
                Assert.Equal(4, (int)syncs[1]["results"][0]["Metrics"][0]["schedule_id"]);
                Assert.Empty(syncs[2]["results"]);
            }
        }

        [Fact]
        public void PausedSyncSendsNothing()
        {
            using (var cloud = new CloudListener())
            {
                var worker = NewSyncWorker(cloud);
                // While paused, the sync sends no request at all.
                new PauseCommand().Process("60");
                worker.OnTimedSyncEvent(null, null);
                worker.Stop();

                Assert.Empty(cloud.Requests);
            }
        }

        [Fact]
        public void ASyncAnswersSchedulesReplaceTheOldAndItsCommandsRunWithAnswersGoingBack()
        {
            using (var cloud = new CloudListener())
            {
                var worker = NewSyncWorker(cloud);
                // Includes a pause value that is not a number and an unknown command. Neither may
                // stop log_level or log_request from running.
                cloud.Answers["sync"] = "{\"schedules\": [{\"id\": 8, \"plugin_textkey\": \"tcp\", \"resource_textkey\": \"tcp_status\", \"frequency\": 60, \"option\": \"127.0.0.1:1\"}], \"commands\": {\"log_level\": \"debug\", \"log_request\": \"10\", \"pause\": \"soon\", \"no_such_command\": \"1\"}}";
                worker.OnTimedSyncEvent(null, null);
                // Command results from the first sync go back with the second.
                cloud.Answers["sync"] = "{}";
                worker.OnTimedSyncEvent(null, null);
                worker.Stop();

                Assert.Equal(8, AgentContext.Current.PluginResourceSchedules.Single().Id);
                Assert.Equal(Level.Debug, ((Hierarchy)LogManager.GetRepository()).Root.Level);
                Assert.Contains("Running command log_request '10'", JArray.Parse((string)LastSync(cloud)["command_results"]["log_request"]).Values<string>());
                // "soon" is not applied as a pause, so PauseSyncTill stays in the past.
                Assert.True(AgentContext.Current.PauseSyncTill < DateTime.UtcNow);
                ((Hierarchy)LogManager.GetRepository()).Root.Level = Level.Info;
            }
        }

        [Fact]
        public void SingleResultSendsOneResultASync()
        {
            using (var cloud = new CloudListener())
            {
                var worker = NewSyncWorker(cloud);
                cloud.Answers["sync"] = "{}";
                // After single_result, each sync sends at most one result, so the two queued
                // results go in separate syncs.
                ServiceLocator.Instance.GetService<ICommandFactory>().Create("single_result").Process("60");
                AgentContext.Current.AnalyzerResults.Enqueue(new AnalyzerResult());
                AgentContext.Current.AnalyzerResults.Enqueue(new AnalyzerResult());

                worker.OnTimedSyncEvent(null, null);
                Assert.Single(LastSync(cloud)["results"]);
                worker.OnTimedSyncEvent(null, null);
                worker.Stop();

                Assert.Single(LastSync(cloud)["results"]);
            }
        }

        [Fact]
        public void MetadataResyncRunsDiscoveryAgain()
        {
            using (var cloud = new CloudListener())
            {
                cloud.Answers["windows_base_config"] = "{\"resources\": [{\"plugin\": \"files\", \"textKey\": \"file.exists\"}]}";
                Agent.Load(cloud);
                // The command runs discovery through Conductor.DiscoveryWorker, so it must be set
                // first.
                Conductor.DiscoveryWorker = DependencyRegistry.Resolve<DiscoveryWorker>();

                ServiceLocator.Instance.GetService<ICommandFactory>().Create("metadata_resync").Process();

                Assert.True((bool)AgentContext.Current.DiscoveryResults["files.file.exists"]["requires_option_text_field"]);
            }
        }
    }
}

using System.IO;
using System.Linq;
using System.Threading;
using Aggregator.Agent.Context;
using Aggregator.Agent.DEM;
using Aggregator.Agent.Services;
using Aggregator.Agent.Workers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aggregator.Agent.Tests
{
    public class AgentStartupTests
    {
        [Fact]
        public void SettingsFileBesideTheExeIsLoaded()
        {
            // Reads the settings file beside the test binary; the expected values come from that
            // file.
            var context = new DefaultAgentContextLoader().Load(new AgentContext());

            Assert.Equal(new[] { "http://127.0.0.1:8750/" }, context.AggregatorUrls);
            Assert.Equal("3000", context.GetConfigSection("dem")["PingTimeout"]);
            Assert.False(context.DigitalExperience);
            // 600 is also the code default, so this holds whether or not the file sets the key.
            Assert.Equal(600, context.CounterCleanupWindow);
        }

        [Fact]
        public void HandshakeSendsTheManifestAndHandsOnTheServerKey()
        {
            using (var cloud = new CloudListener())
            {
                cloud.Answers["handshake"] = "{\"server_key\": \"key-from-cloud\"}";
                Agent.Load(cloud, null);
                var manifest = Core.Installer.ManifestHelper.GetSavedManifest(AgentContext.HomeDirectory);
                // The manifest is written before the worker starts; the test checks that its
                // customer_key value reaches the handshake body.
                File.WriteAllText(manifest, "customer_key=abc\n");
                var done = new ManualResetEventSlim();
                string key = null;
                var worker = new HandshakeWorker(100);
                worker.HandshakeComplete += (sender, args) => { key = args.ServerKey; done.Set(); };
                worker.Start();

                // The 10 s limit makes a handshake that never completes fail the test instead of
                // hanging it.
                Assert.True(done.Wait(10000));
                Assert.Equal("key-from-cloud", key);
                Assert.Contains("abc", cloud.Requests.Single(r => r.Item1 == "handshake").Item3);
            }
        }

        [Fact]
        public void InitializationTakesBaseConfigAndSchedulesFromTheCloud()
        {
            using (var cloud = new CloudListener())
            {
                // SyncInterval arrives as a JSON string, yet the test expects the int 5000 to come
                // back.
                cloud.Answers["windows_base_config"] = "{\"settings\": {\"SyncInterval\": \"5000\"}, \"resources\": [{\"plugin\": \"files\", \"category\": \"File\", \"textKey\": \"file.exists\"}]}";
                cloud.Answers["schedules"] = "{\"schedules\": [{\"id\": 7, \"plugin_textkey\": \"files\", \"resource_textkey\": \"file.exists\", \"frequency\": 60, \"option\": \"/etc/hostname\"}]," +
                    " \"icmp_server_resources\": [], \"monitor_schedules\": []}";
                Agent.Load(cloud);

                AgentContext.Current.Initialize(new DefaultAgentContextLoader());

                Assert.Equal(5000, AgentContext.Current.SyncInterval);
                var schedule = AgentContext.Current.PluginResourceSchedules.Single();
                Assert.Equal("/etc/hostname", schedule.Option);
                Assert.Equal("files", AgentContext.Current.GetPluginResource(schedule).PluginName);
                // Item2 of a recorded request is the server key it carried.
                Assert.Equal("test-key", cloud.Requests.First().Item2);
            }
        }
    }
}

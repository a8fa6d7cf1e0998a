using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.DEM;
using Aggregator.Agent.Plugins;
using Aggregator.Agent.Services;
using Aggregator.Agent.Workers;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using SpeedTest.Net.Helpers;
using Xunit;

namespace Aggregator.Agent.Tests
{
    public class DemTests
    {
        /// <summary>
        /// The stub checker is copied here by Bridge before the bridge starts, so every test runs
        /// against the stub rather than a real checker.
        /// </summary>
        private static readonly string Checker = Path.Combine(AgentContext.HomeDirectory, "checker", "checker.py");

        /// <summary>
        /// Walks up from the home directory to the first ancestor that holds
        /// stubs/checker/checker.py, so the tests work at any build output depth.
        /// </summary>
        private static string StubChecker()
        {
            var dir = new DirectoryInfo(AgentContext.HomeDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "checker", "checker.py"))) dir = dir.Parent;
            return File.ReadAllText(Path.Combine(dir.FullName, "stubs", "checker", "checker.py"));
        }

        public DemTests()
        {
            Agent.Load(new JObject());
        }

        private static IPythonBridge Bridge()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Checker));
            File.WriteAllText(Checker, StubChecker());
            // ServiceLocator is shared across tests, so the bridge is registered only once and
            // later calls reuse it.
            if (ServiceLocator.Instance.GetService<IPythonBridge>() == null)
            {
                ServiceLocator.Instance.AddService<IPythonBridge>(new PythonBridgeService());
            }
            var bridge = ServiceLocator.Instance.GetService<IPythonBridge>();
            bridge.Start();
            return bridge;
        }

        /// <summary>
        /// GlobalScheduleId is the id plus 1000, so id 1 gives 1001. The port goes into metadata
        /// and stays null for ping checks.
        /// </summary>
        private static MonitorSchedule Schedule(long id, string textkey, string fqdn, object port = null, int period = 60)
        {
            return new MonitorSchedule { MonitorPointId = id, GlobalScheduleId = id + 1000, ServiceTextkey = textkey, Fqdn = fqdn, Period = period,
                Metadata = new Dictionary<string, object> { { "port", port } } };
        }

        [Fact]
        public void CheckRunsPingInProcessAndTheRestThroughTheChecker()
        {
            Bridge();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Starting and then stopping a listener yields a loopback port with nothing listening,
            // so connecting to it is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            try
            {
                var issued = DigitalExperienceService.Instance.Check(new[]
                {
                    Schedule(1, "tcp.connect", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port),
                    Schedule(2, "tcp.connect", "127.0.0.1", ((IPEndPoint)closed.LocalEndpoint).Port),
                    Schedule(3, "icmp.ping", "127.0.0.1"),
                    Schedule(4, "icmp.ping", "host.invalid"),
                });
                // ToDictionary throws on a duplicate id, so each schedule must yield exactly one
                // result.
                var results = DigitalExperienceService.Instance.DequeueCheckResult().ToDictionary(r => r.MonitorPointId);

                Assert.Equal(4, issued);
                // Expected in id order: open port 1, closed port 0, ping to loopback 1, ping to an
                // unresolvable host 0.
                Assert.Equal(new float?[] { 1, 0, 1, 0 }, Enumerable.Range(1, 4).Select(id => results[id].Result));
                Assert.Contains("refused", results[2].Metadata);
                // StartTime is compared with UtcNow, so it must be recorded in UTC.
                Assert.True((DateTime.UtcNow - results[1].StartTime).TotalMinutes < 1);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void CheckerUpdateIsDownloadedUnpackedAndUsed()
        {
            var bridge = Bridge();
            // The stub declares VERSION = "1.0.0". The update below changes only that line.
            Assert.Equal(new Version(1, 0, 0), bridge.Components.Single(c => c.Item1 == "dem_checker").Item2);
            var zip = Path.Combine(Path.GetTempPath(), "dem-checker-test.zip");
            using (var stream = new ZipOutputStream(File.Create(zip)))
            {
                stream.PutNextEntry(new ZipEntry("checker/checker.py"));
                var text = System.Text.Encoding.UTF8.GetBytes(StubChecker().Replace("VERSION = \"1.0.0\"", "VERSION = \"1.2.0\""));
                stream.Write(text, 0, text.Length);
            }
            using (var cloud = new CloudListener())
            {
                // The package entry points at the local zip by file URI. extract_root matches the
                // "checker/" folder inside the zip, and raw_size is the zip's exact length.
                cloud.Answers["dem_checker_info/windows"] = new JArray(new JObject { ["name"] = "dem_checker", ["version"] = "1.2.0",
                    ["url"] = new Uri(zip).AbsoluteUri, ["extract_root"] = "checker", ["raw_size"] = new FileInfo(zip).Length }).ToString();
                Agent.Load(cloud);
                var worker = new PythonUpdateWorker();

                Assert.True(worker.UpdateChecker());
                // The reported version comes from the unpacked file, so 1.2.0 shows the new
                // checker is the one in use.
                Assert.Equal(new Version(1, 2, 0), bridge.Components.Single().Item2);
                // A second update finds 1.2.0 already installed and returns false.
                Assert.False(worker.UpdateChecker());
            }
        }

        [Fact]
        public void IcmpChecksGiveLatencyJitterAndLossForDueSchedules()
        {
            var service = IcmpNetworkService.Instance;
            new BasicServiceHost(service).Start();
            service.Initialize(new List<IcmpNetworkCheckSchedule>
            {
                new IcmpNetworkCheckSchedule { Id = 71, Fqdn = "127.0.0.1", Frequency = 60 },
                new IcmpNetworkCheckSchedule { Id = 72, Fqdn = "host.invalid", Frequency = 60 },
            });
            var now = DateTime.UtcNow;

            // Collect returns the number of checks it ran. Both are due at the start, and with
            // Frequency 60 none is due again after 30 s.
            Assert.Equal(2, service.Collect(now));
            Assert.Equal(0, service.Collect(now.AddSeconds(30)));
            var results = service.DequeueResults().ToDictionary(r => (long)r["id"]);
            // packet_loss is a percentage: 0 for loopback and 100 for the unresolvable host, which
            // also has no latency.
            Assert.Equal(0f, results[71]["packet_loss"]);
            Assert.NotNull(results[71]["latency"]);
            Assert.NotNull(results[71]["jitter"]);
            Assert.Equal(100f, results[72]["packet_loss"]);
            Assert.Null(results[72]["latency"]);

            service.Update(new IcmpNetworkScheduleUpdate { Delete = new List<long> { 72 } });
            // At 61 s only id 71 is due, because 72 was deleted.
            Assert.Equal(1, service.Collect(now.AddSeconds(61)));
            Assert.DoesNotContain(service.DequeueResults(), r => (long)r["id"] == 72);
        }

        [Fact]
        public void CloudChangesAddUpdateAndDeleteMonitorSchedules()
        {
            var manager = MonitorScheduleManager.Instance;
            var faster = Schedule(501, "icmp.ping", "127.0.0.1", period: 300);
            var slower = Schedule(502, "icmp.ping", "127.0.0.1", period: 60);
            manager.Initialize(new List<MonitorSchedule> { faster, slower, Schedule(504, "icmp.ping", "127.0.0.1") });
            var next = DateTime.UtcNow.AddMinutes(4);
            // Both schedules are set to next run in 4 minutes, so the update's effect on
            // NextCheckTime can be seen.
            faster.NextCheckTime = slower.NextCheckTime = next;

            manager.ProcessFromCloud(new MonitorScheduleChanges
            {
                Add = { Schedule(503, "icmp.ping", "127.0.0.1") },
                Update = { Schedule(501, "icmp.ping", "127.0.0.1", period: 30), Schedule(502, "icmp.ping", "127.0.0.1", period: 600) },
                Delete = { 504 },
            });
            var schedules = manager.Schedules.ToDictionary(s => s.MonitorPointId);

            // The period of 501 is cut from 300 to 30 s, so its next check is pulled in to within
            // 30 s.
            Assert.True(schedules[501].NextCheckTime < DateTime.UtcNow.AddSeconds(31));
            // The period of 502 grows from 60 to 600 s, and its existing next check time is kept.
            Assert.Equal(next, schedules[502].NextCheckTime);
            Assert.Equal(600, schedules[502].Period);
            // A newly added schedule has no next check time yet.
            Assert.Null(schedules[503].NextCheckTime);
            Assert.False(schedules.ContainsKey(504));
        }

        [Fact]
        public void ScheduledDownloadSpeedIsSampledAndCollectedByTheDemPlugin()
        {
            using (var cloud = new CloudListener())
            {
                cloud.Answers["speedtest.bin"] = new string('x', 256 * 1024);
                DownloadConfiguration.Servers = new List<string> { cloud.Url + "speedtest.bin" };
                Agent.Load(new JObject { ["DigitalExperience"] = true, ["DownloadSpeedMode"] = "Speedtest", ["DownloadProfile"] = "Dialup" });
                var schedule = new PluginResourceSchedule(201, "dem.dem.downloadspeed");
                AgentContext.Current.PluginResourceSchedules = new List<PluginResourceSchedule> { schedule };
                DownloadSpeedService.Instance.Start();
                // Polls every 100 ms for up to 10 s until the first sample arrives. Shutdown
                // follows either way.
                for (int i = 0; i < 100 && DownloadSpeedService.Instance.Latest == null; i++) Thread.Sleep(100);
                DownloadSpeedService.Instance.Shutdown();

                Assert.True(DownloadSpeedService.Instance.Latest > 0);
                // The plugin returns the service's latest sample rather than measuring again. The
                // schedule key is the plugin textkey, then ".", then the resource key.
                Assert.Equal(DownloadSpeedService.Instance.Latest, new DemPlugin().CollectMetric(new PluginResource { ResourceTextKey = "dem.downloadspeed" }, schedule));
            }
        }

        [Fact]
        public void TracerouteToLoopbackIsQueuedForTheSync()
        {
            var service = TracerouteService.Instance;
            service.Start();
            service.Schedule(new[] { new TracerouteSchedule { Id = 61, Fqdn = "127.0.0.1" }, new TracerouteSchedule { Id = 62, Fqdn = "host.invalid" } });
            var results = new List<Dictionary<string, object>>();
            // Polls every 100 ms for up to 10 s until both results are queued.
            for (int i = 0; i < 100 && results.Count < 2; i++)
            {
                Thread.Sleep(100);
                results.AddRange(service.DequeueResults());
            }
            service.Shutdown();

            // A trace to loopback has exactly one hop with zero loss. The unresolvable host gives
            // an "error" entry instead of a trace.
            var hop = Assert.Single((List<Dictionary<string, object>>)results.Single(r => (long)r["id"] == 61)["trace"]);
            Assert.Equal(0.0, hop["loss"]);
            Assert.True(results.Single(r => (long)r["id"] == 62).ContainsKey("error"));
        }
    }
}

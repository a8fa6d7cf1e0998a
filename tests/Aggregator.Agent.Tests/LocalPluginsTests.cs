using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.EventLog;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.Plugins;
using Aggregator.Agent.Services;
using Aggregator.Agent.Workers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aggregator.Agent.Tests
{
    public class LocalPluginsTests
    {
        /// <summary>
        /// Schedule ids are drawn from [100000, 999999), the upper bound being exclusive.
        /// </summary>
        private static readonly Random Ids = new Random();

        /// <summary>
        /// Settings are loaded before resolving, with an empty object when none are given, so the
        /// plugin sees that configuration.
        /// </summary>
        private static IPlugin Plugin(string name, JObject settings = null)
        {
            Agent.Load(settings ?? new JObject());
            return DependencyRegistry.Resolve<IPlugin>(name);
        }

        private static PluginResource Resource(string category, string label, string textKey = "x") =>
            new PluginResource { Category = category, Label = label, ResourceTextKey = textKey };

        /// <summary>
        /// Option holds the option's text: a JObject becomes JSON, and null stays null.
        /// </summary>
        private static PluginResourceSchedule Schedule(object option, string textKey = "x.y") =>
            new PluginResourceSchedule(Ids.Next(100000, 999999), textKey) { Option = option?.ToString() };

        /// <summary>
        /// Splits on spaces and colons and keeps only tokens that start with a digit. "cpu  10 20
        /// 30 40" gives [10, 20, 30, 40], and "eth0: 1500 12" gives [1500, 12].
        /// </summary>
        private static long[] Numbers(string line) =>
            line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries).Where(each => char.IsDigit(each[0])).Select(long.Parse).ToArray();

        private static void Broadcast(WorkerStateNotification state, DateTime utc, params PluginResourceSchedule[] schedules) =>
            ServiceLocator.Instance.GetService<IWorkerNotificationService>().Broadcast(new WorkerEventArgs(state, Worker.Collection, utc) { Schedules = schedules });

        [Fact]
        public void PerfmonProcessorTimeMatchesProcStatAndUnknownCounterFails()
        {
            var plugin = Plugin("perfmon");
            var resource = Resource("Processor", "% Processor Time");
            var schedule = Schedule("_Total");
            // This first reading is discarded. The next one spans about the same 2 s as the
            // /proc/stat snapshots taken around the sleep.
            plugin.CollectMetric(resource, schedule);
            var before = Numbers(File.ReadLines("/proc/stat").First());
            Thread.Sleep(2000);
            var value = plugin.CollectMetric(resource, schedule).Value;
            var after = Numbers(File.ReadLines("/proc/stat").First());
            // Fields 3 and 4 of the cpu line are idle and iowait. If they rise by 150 of 200 total
            // jiffies, busy is 100 × (1 − 0.75) = 25%.
            var busy = 100.0 * (1 - (double)(after[3] + after[4] - before[3] - before[4]) / (after.Sum() - before.Sum()));
            // A tolerance of 10 percentage points allows for the readings not lining up exactly.
            Assert.InRange(value, busy - 10, busy + 10);

            var unknown = Resource("Processor", "No Such Counter");
            // An unknown counter fails discovery with an exception, but collection simply returns
            // null.
            Assert.Throws<NotSupportedException>(() => plugin.Discover(unknown));
            Assert.Null(plugin.CollectMetric(unknown, schedule));
        }

        [Fact]
        public void PerfCounterCacheReusesACounterUntilCleanup()
        {
            // With a cleanup window of 0, the End broadcast drops every cached counter.
            Agent.Load(new JObject { ["CounterCleanupWindow"] = 0 });
            var options = new PerfCounterOptions("Processor", "% Processor Time", Schedule(null), PerfCacheFlags.None, "_Total");
            var first = PerfCounterCache.Instance.Get(ref options);
            Assert.Same(first, PerfCounterCache.Instance.Get(ref options));
            Broadcast(WorkerStateNotification.End, DateTime.UtcNow);
            Assert.NotSame(first, PerfCounterCache.Instance.Get(ref options));
        }

        [Fact]
        public void ServerBytesPerMonthSumsInterfacesAndRestartsEachMonth()
        {
            var plugin = Plugin("perfmon");
            var file = Path.Combine(Directory.CreateDirectory(AgentContext.CacheDirectory).FullName, "bytes_received_per_month.json");
            // Skips the two header lines and sums the first number of each interface line, which
            // is bytes received.
            Func<long> received = () => File.ReadLines("/proc/net/dev").Skip(2).Sum(line => Numbers(line)[0]);
            // Last time in this month: the stored 1e9 total is carried forward. Last time in a
            // previous month: the total restarts from the counter delta.
            foreach (var lastTime in new[] { DateTime.Now, DateTime.Now.AddMonths(-1) })
            {
                var low = received();
                File.WriteAllText(file, new JObject { ["last_time"] = lastTime, ["last_counter"] = low, ["total_bytes"] = 1e9 }.ToString());
                var total = plugin.CollectMetric(Resource("Server", "Bytes Received", "bytes_received_per_month"), Schedule(null)).Value;
                // Allows 1000 bytes of traffic between the two reads of /proc/net/dev.
                Assert.InRange(total - (lastTime.Month == DateTime.Now.Month ? 1e9 : 0), 0, received() - low + 1000);
            }
        }

        [Fact]
        public void ProcessPluginCountsAndReadsTheWorkingSet()
        {
            // A copy of sleep under a random name gives a process name no other process has.
            var name = "lptsleep" + Ids.Next(1000, 9999);
            var path = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", path, true);
            var child = Process.Start(path, "30");
            try
            {
                Thread.Sleep(300);
                var plugin = Plugin("process");
                var count = Resource("Process", "Count", "count");
                Assert.Contains(name, (string[])plugin.Discover(count)["options"]);
                Assert.Equal(1f, plugin.CollectMetric(count, Schedule(name)));
                // VmRSS is in kB, hence × 1024. The plugin must land within ±10% of it.
                var rss = Numbers(File.ReadLines("/proc/" + child.Id + "/status").First(l => l.StartsWith("VmRSS:")))[0] * 1024;
                Assert.InRange(plugin.CollectMetric(Resource("Process", "Working Set"), Schedule(name)).Value, rss * 0.9f, rss * 1.1f);
                child.Kill();
                child.WaitForExit();
                // Once the process has exited, running_status is 0.
                Assert.Equal(0f, plugin.CollectMetric(Resource("Process", "Running", "running_status"), Schedule(name)));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void NtpGivesTheOffsetToTheServerAndNoValueWhenItIsUnreachable()
        {
            using (var server = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            {
                var port = ((System.Net.IPEndPoint)server.Client.LocalEndPoint).Port.ToString();
                // A one-shot fake NTP server echoes the request. It sets the transmit timestamp's
                // seconds (bytes 40–43, big-endian, counted from 1900) to 120 s behind now, so the
                // expected offset is about +120.
                new Thread(() =>
                {
                    var client = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                    var packet = server.Receive(ref client);
                    var seconds = (uint)(DateTime.UtcNow.AddSeconds(-120) - new DateTime(1900, 1, 1)).TotalSeconds;
                    packet[40] = (byte)(seconds >> 24); packet[41] = (byte)(seconds >> 16); packet[42] = (byte)(seconds >> 8); packet[43] = (byte)seconds;
                    server.Send(packet, packet.Length, client);
                }) { IsBackground = true }.Start();
                var resource = new PluginResource { PluginName = "ntp", ResourceTextKey = "ntp.diff" };

                var plugin = Plugin("ntp", new JObject { ["ntp"] = new JObject { ["ntp_host"] = "127.0.0.1", ["ntp_port"] = port, ["timeout"] = "1000" } });
                Assert.InRange(plugin.CollectMetric(resource, Schedule(null)).Value, 119, 121);

                // The earlier plugin instance is kept and only the settings change, so the plugin
                // must read ntp_host and ntp_port at collection time.
                Plugin("ntp", new JObject { ["ntp"] = new JObject { ["ntp_host"] = "127.0.0.1", ["ntp_port"] = "9", ["timeout"] = "1000" } });
                Assert.Null(plugin.CollectMetric(resource, Schedule(null)));
            }
        }

        [Fact]
        public void WindowsFileLogCountsNewLinesAndRereadsAShrunkFile()
        {
            var plugin = Plugin("windows_file_log");
            AgentContext.OpenProductKey(true).Dispose();
            LocalStorageService.Instance.Initialize();
            var file = Path.GetTempFileName();
            PluginResourceSchedule lines = Schedule(new JObject { ["log_source"] = file, ["timescale"] = 60 }),
                errors = Schedule(new JObject { ["log_source"] = file, ["filter"] = "ERROR", ["timescale"] = 60 });
            Func<PluginResourceSchedule, float?> read = schedule => plugin.CollectMetric(Resource("File", "Lines"), schedule);
            File.WriteAllText(file, "a ERROR\nb\nc ERROR ERROR\n");
            // Both schedules start at 3. The filter counts occurrences rather than lines, so "c
            // ERROR ERROR" adds two.
            Assert.Equal(new float?[] { 3, 3 }, new[] { read(lines), read(errors) });
            File.AppendAllText(file, "d\ne ERROR\n");
            // Counts add up within the 60 timescale: 3 + 2 lines and 3 + 1 errors.
            Assert.Equal(new float?[] { 5, 4 }, new[] { read(lines), read(errors) });
            File.WriteAllText(file, "f\n");
            // The file shrank, so it is reread from its start, adding its single line.
            Assert.Equal(new float?[] { 6, 4 }, new[] { read(lines), read(errors) });
            File.Delete(file);
            // A deleted source makes collection throw instead of returning null.
            Assert.Throws<NotSupportedException>(() => read(lines));
        }

        [Fact]
        public void EventLogCountsMatchingEntriesInTheFilterWindow()
        {
            // Mono keeps this event log in a local store under the temp directory.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "lpt-eventlog"));
            var source = "LptSource" + Guid.NewGuid().ToString("N");
            EventLog.CreateEventSource(source, "Application");
            // Writes two Error 1001 entries, one Warning 1001 entry and one Error 2002 entry. Only
            // the two Error 1001 entries match the option below.
            foreach (var id in new[] { 1001, 1001, -1001, 2002 })
                EventLog.WriteEntry(source, "disk", id < 0 ? EventLogEntryType.Warning : EventLogEntryType.Error, Math.Abs(id));
            var plugin = Plugin("event_log");
            var resource = Resource("Event Log", "Events");
            Assert.Contains(source, (string[])plugin.Discover(resource)["options"]);

            var option = new JObject { ["log_type"] = "Application", ["log_source"] = source, ["event_id"] = 1001, ["log_severity"] = new JArray("Error"), ["timescale"] = 10 };
            PluginResourceSchedule schedule = Schedule(option, "event_log.x"), broken = Schedule("{", "event_log.x");
            // One second ahead, so the entries just written fall inside the window.
            var now = DateTime.UtcNow.AddSeconds(1);
            // At now both matches count. A minute earlier they are still in the future, and 11
            // minutes later they are outside the 10-minute timescale.
            foreach (var collection in new[] { now, now.AddMinutes(-1), now.AddMinutes(11) })
            {
                Broadcast(WorkerStateNotification.Start, collection, schedule, broken);
                Assert.Equal(collection == now ? 2f : 0f, plugin.CollectMetric(resource, schedule));
                Broadcast(WorkerStateNotification.End, collection);
            }
            // The "{" option is not valid JSON and yields exactly one build error, without
            // blocking the valid schedule.
            Assert.Single(new EventLogQueryCache(new EventLogQueryHelper(), now).BuildQueries(new[] { schedule, broken }).BuildErrors);
        }

        [Fact]
        public void TopWorkerRanksTheBusiestProcessesForTheSync()
        {
            // A 1500 ms sample time fits one sample inside the 2500 ms the worker runs.
            Agent.Load(new JObject { ["TopWorkerSampleTime"] = 1500 });
            // a grandchild: Mono gives no CPU time for its own children
            var sh = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"while :; do :; done >/dev/null 2>&1 & echo $!\"") { RedirectStandardOutput = true, UseShellExecute = false });
            // The shell echoes the pid of the background loop, which is the process expected to be
            // ranked.
            var busy = Process.GetProcessById(int.Parse(sh.StandardOutput.ReadLine()));
            try
            {
                var worker = new TopMetricsWorker();
                worker.Initialize();
                worker.Start();
                Thread.Sleep(2500);
                worker.Stop();
                var result = AgentContext.Current.TopAverageResults.Single();
                Assert.InRange(result.Results.Count, 1, 10);
                // Results must already be sorted by descending AverageCpu, with at most 10
                // entries.
                Assert.Equal(result.Results.OrderByDescending(each => each.AverageCpu), result.Results);
                Assert.Contains(result.Results, each => each.ProcessId == busy.Id && each.AverageCpu > 10);
            }
            finally
            {
                busy.Kill();
            }
        }
    }
}

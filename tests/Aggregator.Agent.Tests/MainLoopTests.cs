using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Metrics;
using Aggregator.Agent.Metrics;
using Aggregator.Agent.Workers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aggregator.Agent.Tests
{
    public class MainLoopTests
    {
        private static PluginResourceSchedule Threshold(string op, float value, int delaySeconds)
        {
            // Frequency 300 s, with threshold 9 on schedule 3. delaySeconds is how long a breach
            // must last before it becomes an alert.
            return new PluginResourceSchedule(3, "perfmon.cpu") { Frequency = 300, AlertThresholdId = 9, AlertOperator = op, AlertValue = value, AlertDuration = delaySeconds };
        }

        [Fact]
        public void ThresholdGoesTriggeredThenAlertThenBack()
        {
            Agent.Load(new JObject());
            var schedule = Threshold("gt", 50, 120);
            var analyzer = new Analyzer();
            var t0 = DateTime.UtcNow;

            // The first breach is an anomaly but not yet an alert. While a breach is pending, the
            // next collection is pulled in to 1 minute.
            var first = analyzer.Evaluate(t0, new List<CollectedMetric> { new CollectedMetric(3, 60, t0) }, new List<PluginResourceSchedule> { schedule });
            Assert.False(first.Anomalies.Single().IsAlert);
            Assert.Equal(t0.AddMinutes(1), schedule.CollectMetricNextAt);

            var t1 = t0.AddMinutes(3);
            // Three minutes exceeds the 120 s delay, so the breach becomes an alert.
            var second = analyzer.Evaluate(t1, new List<CollectedMetric> { new CollectedMetric(3, 70, t1) }, new List<PluginResourceSchedule> { schedule });
            Assert.True(second.Anomalies.Single().IsAlert);

            var t2 = t1.AddMinutes(1);
            var third = analyzer.Evaluate(t2, new List<CollectedMetric> { new CollectedMetric(3, 40, t2) }, new List<PluginResourceSchedule> { schedule });
            // Back under the threshold there is no anomaly, the metric is still reported, and
            // collection returns to the 300 s frequency.
            Assert.Empty(third.Anomalies);
            Assert.Single(third.Metrics);
            Assert.Equal(t2.AddSeconds(300), schedule.CollectMetricNextAt);
        }

        [Theory]
        [InlineData("lt", 10, true)]
        [InlineData("lte", 20, true)]
        [InlineData("eq", 20, true)]
        [InlineData("ne", 20, false)]
        [InlineData("gte", 21, false)]
        [InlineData("unknown", 20, false)]
        public void EachOperatorTheCloudSends(string op, float threshold, bool anomaly)
        {
            var schedule = Threshold(op, threshold, 0);
            // The value is 5 for "lt" and 20 otherwise. An unknown operator is never an anomaly.
            Assert.Equal(anomaly, schedule.State.IsAnomaly(new CollectedMetric(3, op == "lt" ? 5 : 20, DateTime.UtcNow)));
        }

        [Fact]
        public void MetricsWorkerCollectsDueSchedulesAndGoesOnAfterAFailingOne()
        {
            Agent.Load(new JObject { ["MetricsInterval"] = 1000 });
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The file is named for the current two-digit hour, which the "$hh" in the option
            // expands to.
            File.WriteAllText(Path.Combine(folder, DateTime.Now.ToString("HH")), "");
            AgentContext.Current.PluginResources = new List<PluginResource>
            {
                new PluginResource { PluginName = "files", ResourceTextKey = "file.exists" },
                new PluginResource { PluginName = "tcp", ResourceTextKey = "tcp_status" }
            };
            AgentContext.Current.PluginResourceSchedules = new List<PluginResourceSchedule>
            {
                new PluginResourceSchedule(1, "tcp.tcp_status") { Frequency = 60 },
                new PluginResourceSchedule(2, "files.file.exists") { Frequency = 60, Option = folder + "/$hh" }
            };
            var worker = DependencyRegistry.Resolve<MetricsWorker>();
            worker.Initialize();
            worker.Start();
            AnalyzerResult result = null;
            // Polls every 100 ms for up to 5 s for the first analyzer result.
            for (var i = 0; i < 50 && !AgentContext.Current.AnalyzerResults.TryDequeue(out result); i++) Thread.Sleep(100);
            worker.Stop();

            Assert.Equal(2, result.Metrics.Single().ScheduleId);
            Assert.Equal(1, result.Metrics.Single().Value);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CloudSchedulesAreSplitPerThresholdAndTheirOptionsNormalised()
        {
            Agent.Load(new JObject());
            AgentContext.Current.PluginResources = new List<PluginResource> { new PluginResource { PluginName = "perfmon", ResourceTextKey = "paging_file" } };
            Func<int, string, string, JToken, JObject> schedule = (id, plugin, resource, option) =>
                new JObject { ["id"] = id, ["plugin_textkey"] = plugin, ["resource_textkey"] = resource, ["frequency"] = 60, ["option"] = option };
            var cpu = schedule(1, "perfmon", "cpu", "\"_Total\"");
            // Each threshold becomes its own schedule, so id 1 appears twice, with threshold ids
            // 11 and 12.
            cpu["thresholds"] = JArray.Parse("[{\"id\": 11, \"delay\": 60, \"operator\": \"gt\", \"value\": 90}, {\"id\": 12, \"delay\": 0, \"operator\": \"lt\", \"value\": 1}]");

            var schedules = new Services.PluginResourceHelper(log4net.LogManager.GetLogger(typeof(MainLoopTests))).ParsePluginResourceSchedulesFromJson(new JArray(
                cpu,
                schedule(2, "tcp", "tcp_status", "null"),
                schedule(3, "windows_file_log", "lines", new JObject { ["log_source"] = "/tmp/a.log" }),
                schedule(4, "perfmon", "paging_file", @"\\C:\pagefile.sys")));

            Assert.Equal(new[] { 11, 12 }, schedules.Where(s => s.Id == 1).Select(s => s.AlertThresholdId.Value));
            // The JSON string "\"_Total\"" is unquoted to _Total.
            Assert.All(schedules.Where(s => s.Id == 1), s => Assert.Equal("_Total", s.Option));
            Assert.Equal("perfmon.cpu", schedules[0].PluginResourceTextKey);
            // Index 2 is the tcp schedule. The text "null" becomes a null option, and with no
            // thresholds it is not alertable.
            Assert.Null(schedules[2].Option);
            Assert.False(schedules[2].IsAlertable);
            // An object option is stored as compact JSON text.
            Assert.Equal("{\"log_source\":\"/tmp/a.log\"}", schedules[3].Option);
            // For paging_file, a leading double backslash is reduced to one.
            Assert.Equal(@"\C:\pagefile.sys", schedules[4].Option);
        }
    }
}

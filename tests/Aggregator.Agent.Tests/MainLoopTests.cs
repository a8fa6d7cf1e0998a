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
            return new PluginResourceSchedule(3, "perfmon.cpu") { Frequency = 300, AlertThresholdId = 9, AlertOperator = op, AlertValue = value, AlertDuration = delaySeconds };
        }

        [Fact]
        public void ThresholdGoesTriggeredThenAlertThenBack()
        {
            Agent.Load(new JObject());
            var schedule = Threshold("gt", 50, 120);
            var analyzer = new Analyzer();
            var t0 = DateTime.UtcNow;

            var first = analyzer.Evaluate(t0, new List<CollectedMetric> { new CollectedMetric(3, 60, t0) }, new List<PluginResourceSchedule> { schedule });
            Assert.False(first.Anomalies.Single().IsAlert);
            Assert.Equal(t0.AddMinutes(1), schedule.CollectMetricNextAt);

            var t1 = t0.AddMinutes(3);
            var second = analyzer.Evaluate(t1, new List<CollectedMetric> { new CollectedMetric(3, 70, t1) }, new List<PluginResourceSchedule> { schedule });
            Assert.True(second.Anomalies.Single().IsAlert);

            var t2 = t1.AddMinutes(1);
            var third = analyzer.Evaluate(t2, new List<CollectedMetric> { new CollectedMetric(3, 40, t2) }, new List<PluginResourceSchedule> { schedule });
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
            Assert.Equal(anomaly, schedule.State.IsAnomaly(new CollectedMetric(3, op == "lt" ? 5 : 20, DateTime.UtcNow)));
        }

        [Fact]
        public void MetricsWorkerCollectsDueSchedulesAndGoesOnAfterAFailingOne()
        {
            Agent.Load(new JObject { ["MetricsInterval"] = 100 });
            var path = Path.GetTempFileName();
            AgentContext.Current.PluginResources = new List<PluginResource>
            {
                new PluginResource { PluginName = "files", ResourceTextKey = "file.exists" },
                new PluginResource { PluginName = "tcp", ResourceTextKey = "tcp_status" }
            };
            AgentContext.Current.PluginResourceSchedules = new List<PluginResourceSchedule>
            {
                new PluginResourceSchedule(1, "tcp.tcp_status") { Frequency = 60 },
                new PluginResourceSchedule(2, "files.file.exists") { Frequency = 60, Option = path }
            };
            var worker = DependencyRegistry.Resolve<MetricsWorker>();
            worker.Initialize();
            worker.Start();
            AnalyzerResult result = null;
            for (var i = 0; i < 50 && !AgentContext.Current.AnalyzerResults.TryDequeue(out result); i++) Thread.Sleep(100);
            worker.Stop();

            Assert.Equal(2, result.Metrics.Single().ScheduleId);
            File.Delete(path);
        }
    }
}

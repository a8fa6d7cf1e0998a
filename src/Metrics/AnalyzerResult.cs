/*
 * Holds one analysis pass's output, the metrics to report and the anomalies found. Both lists
 * start empty, and the Id is the current UTC tick count.
 */
using System;
using System.Collections.Generic;
using Aggregator.Agent.Core.Metrics;

namespace Aggregator.Agent.Metrics
{
    public class AnalyzerResult
    {
        public AnalyzerResult()
        {
            Id = DateTime.UtcNow.Ticks;
            Metrics = new List<CollectedMetric>();
            Anomalies = new List<Anomaly>();
        }

        public Int64 Id { get; set; }
        public List<CollectedMetric> Metrics { get; set; }
        public List<Anomaly> Anomalies { get; set; }
        public bool IsBackedUp { get; set; }
    }
}

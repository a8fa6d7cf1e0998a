using System;
using System.Collections.Generic;
using Aggregator.Agent.Core.Metrics;
using Aggregator.Agent.Core;

namespace Aggregator.Agent.Metrics
{
    /// <summary>
    /// Represents target base that manages result comparison and evaluation
    /// </summary>
    public interface IAnalyzer
    {
        /// <summary>
        /// Evaluate all that applies
        /// </summary>
        /// <param name="collectionTime">The collection time.</param>
        /// <param name="collectedMetrics">The collected metrics.</param>
        /// <param name="schedules">list of schedules</param>
        AnalyzerResult Evaluate(DateTime collectionTime, List<CollectedMetric> collectedMetrics, List<PluginResourceSchedule> schedules);
    }
}

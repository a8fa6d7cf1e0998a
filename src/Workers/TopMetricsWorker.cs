/*
 * Samples every running process on a timer and queues a ranking of the ten busiest by average CPU.
 * Per-process samples live in a table keyed by process id that persists across ticks. OnInitialize
 * seeds that table, and each OnExecute samples again, drops processes that have exited and builds
 * a TopAverageResult from what remains. Each TopProcess holds its owning result, so every entry
 * reports the same timestamp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.SystemInfo;
using log4net;

namespace Aggregator.Agent.Workers
{
    [DataContract]
    public class TopProcess
    {
        /// <summary>
        /// Shared with every other entry of the same result; Timestamp reads from it rather than
        /// storing its own copy.
        /// </summary>
        private readonly TopAverageResult result;
        [DataMember(Name = "cpu", EmitDefaultValue = false)]
        public float AverageCpu { get; internal set; }

        [DataMember(Name = "memory", EmitDefaultValue = false)]
        public float AverageMemory { get; internal set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; internal set; }

        [DataMember(Name = "pid", EmitDefaultValue = false)]
        public int ProcessId { get; set; }
        [DataMember(Name = "timestamp", EmitDefaultValue = false)]
        public int Timestamp {
            get {
                return result.Timestamp.ToPosixTimeStamp();
            }
        }

        internal TopProcess(TopAverageResult result) {
            this.result = result;
        }
    }

    public class TopAverageResult
    {
        private readonly DateTime timestampUtc;
        public DateTime Timestamp {
            get {
                return timestampUtc;
            }
        }

        private readonly List<TopProcess> results = new List<TopProcess>();
        public List<TopProcess> Results {
            get {
                return results;
            }
        }

        internal TopAverageResult(DateTime utcTime) {
            timestampUtc = utcTime;
        }

        /// <summary>
        /// Ranks samples by AverageCpu, highest first, and keeps at most ten. For example, 25
        /// samples give 10 entries, 3 give 3, and an empty table gives none.
        /// </summary>
        internal void Analyze(Dictionary<int, ProcessSample> samples, Dictionary<int, RunningService> serviceSnapshot)
        {
            var sorted = samples.ToList();
            sorted.Sort(delegate(KeyValuePair<int, ProcessSample> l, KeyValuePair<int, ProcessSample> r)
            {
                var avgLeft = l.Value.AverageCpu;
                var avgRight = r.Value.AverageCpu;

                // Equal averages compare as 0, and List.Sort is unstable, so the order among tied
                // processes is not fixed.
                if (avgLeft == avgRight) { return 0; }
                if (avgLeft > avgRight) { return -1; }
                return 1;
            });
            var take = sorted.Count < 10 ? sorted.Count : 10;

            for (var idx = 0; idx < take; idx++)
            {
                ProcessSample sample = sorted[idx].Value;

                // A process whose id belongs to a running service is shown under the service's
                // display name instead of its process name.
                string displayName = serviceSnapshot.ContainsKey(sample.ProcessId)
                    ? serviceSnapshot[sample.ProcessId].DisplayName
                    : sample.ProcessName;

                Results.Add(new TopProcess(this) {
                    Name = displayName,
                    AverageCpu = sorted[idx].Value.AverageCpu,
                    ProcessId = sorted[idx].Value.ProcessId,
                    AverageMemory = sorted[idx].Value.MemoryUse
                });
            }
        }
    }

    public class TopMetricsWorker : AbstractTimerWorker
    {
        private static readonly ILog topLog = LogManager.GetLogger("MetricLogger");

        private DateTime lastSampleTime;
        private readonly RunningServiceInfo ServiceInfo = new RunningServiceInfo(false);
        private readonly Queue<TopAverageResult> topProcessQueue = new Queue<TopAverageResult>();
        /// <summary>
        /// Keyed by process id and reused on later ticks, so an existing process keeps the same
        /// ProcessSample object.
        /// </summary>
        private readonly Dictionary<Int32, ProcessSample> sampleTable = new Dictionary<Int32, ProcessSample>();
        /// <summary>
        /// Processes with this exact name are filtered out of every snapshot.
        /// </summary>
        private readonly string[] excludeList = new string[] { "Idle" };

        public TopMetricsWorker()
        {
            TimerInterval = AgentContext.Current.TopWorkerSampleTime;
            Name = "Top";
            Log = topLog;
        }

        protected override void OnInitialize()
        {
            lastSampleTime = DateTime.UtcNow;

            foreach (Process process in GetProcessSnapshot())
            {
                // Seeds table entries with the start time only; Sample is first called on the next
                // OnExecute.
                Get(process, lastSampleTime);
                process.Dispose();
            }

            ServiceInfo.Update();
        }

        protected override void OnExecute()
        {
            var serviceSnapshot = ServiceInfo.Update();

            // Materialized once because the filtered sequence is lazy. The same process set is
            // then used for sampling, pruning and disposal, rather than calling GetProcesses
            // again.
            var processSnapshot = GetProcessSnapshot().ToList();
            var sampleTime = DateTime.UtcNow;
            MemorySnapshot memorySnapshot = null;
            // If memory status can't be read, the error is logged and Sample receives null.
            try
            {
                memorySnapshot = new MemorySnapshot();
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Top worker could not read the memory status: {0}", ex.Message);
            }

            foreach (Process process in processSnapshot)
            {
                var sample = Get(process, sampleTime);
                sample.Sample(process, sampleTime, memorySnapshot);
            }
            // Removes ids missing from this snapshot. ToList copies the keys first, because
            // removing entries while enumerating Keys would throw.
            sampleTable.Keys.Except(processSnapshot.Select(each => each.Id)).ToList().ForEach(id => sampleTable.Remove(id));
            processSnapshot.ForEach(each => each.Dispose());

            var result = new TopAverageResult(sampleTime);
            result.Analyze(sampleTable, serviceSnapshot);

            AgentContext.Current.QueueTopAverageResult(result);
            lastSampleTime = sampleTime;

            // Subtracts this tick's elapsed time from the interval, with a floor of 10000 ms. For
            // example, 60000 with 2500 ms of work gives 57500, while 12000 with 3000 ms gives
            // 9000, which is raised to 10000.
            Timer.Interval = Math.Max(10000, TimerInterval - (DateTime.UtcNow - sampleTime).TotalMilliseconds);
        }

        private ProcessSample Get(Process process, DateTime sampleTime)
        {
            ProcessSample sample = null;

            if (sampleTable.ContainsKey(process.Id))
            {
                sample = sampleTable[process.Id];
            }
            else
            {
                // The first sighting of an id creates its sample at the current sample time.
                sampleTable[process.Id] = sample = new ProcessSample(process, sampleTime);
            }

            return sample;
        }

        private IEnumerable<Process> GetProcessSnapshot()
        {
            return Process.GetProcesses().Where(process =>
            {
                var name = NameOf(process);
                // A null name means the process exited while listed, so it is skipped.
                return name != null && !excludeList.Contains(name);
            });
        }

        // null when the process exited while being listed
        private static string NameOf(Process process)
        {
            try
            {
                return process.ProcessName;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}

/*
 * The constructor records a baseline CPU time. Each Sample call computes CPU use over the interval
 * since the last successful sample, blends the working-set percentage with the previous reading,
 * and then moves the baseline forward.
 */
using System;
using System.Diagnostics;

namespace Aggregator.Agent.Core.SystemInfo
{
    /// <summary>
    /// A process's CPU (percent of all processors) and working set (percent of physical memory), averaged between its last two samples.
    /// </summary>
    internal sealed class ProcessSample
    {
        private DateTime lastTime;
        private TimeSpan lastCpuTime;
        private float? lastMemory;

        internal ProcessSample(Process process, DateTime sampleTime)
        {
            ProcessId = process.Id;
            ProcessName = process.ProcessName;
            lastTime = sampleTime;
            // If this read fails, the baseline CPU time is zero, so the first Sample measures all
            // CPU time used up to then.
            Read(process, out lastCpuTime, out _);
        }

        internal int ProcessId { get; }
        internal string ProcessName { get; }
        internal float AverageCpu { get; private set; }
        internal float MemoryUse { get; private set; }

        internal void Sample(Process process, DateTime sampleTime, MemorySnapshot memory)
        {
            TimeSpan cpuTime;
            long workingSet;
            var elapsed = (sampleTime - lastTime).TotalMilliseconds;
            // A non-positive interval or a failed read leaves every previous value and the
            // baseline unchanged.
            if (elapsed <= 0 || !Read(process, out cpuTime, out workingSet))
            {
                return;
            }
            // For example, 500 ms of CPU over 1000 ms elapsed on 4 processors gives 500 / 1000 *
            // 100 / 4 = 12.5.
            AverageCpu = (float)((cpuTime - lastCpuTime).TotalMilliseconds / elapsed * 100 / Environment.ProcessorCount);
            var total = memory == null ? 0 : memory.GetTotalMemoryInMB();
            // For example, a 512 MB working set against 8192 MB total gives 6.25; a missing or
            // zero total gives 0.
            var current = total == 0 ? 0 : (float)(workingSet / 1048576.0 / total * 100);
            // The reported value is the mean of this reading and the previous one; the first
            // reading is used as it is.
            MemoryUse = lastMemory.HasValue ? (lastMemory.Value + current) / 2 : current;
            lastMemory = current;
            lastTime = sampleTime;
            lastCpuTime = cpuTime;
        }

        private static bool Read(Process process, out TimeSpan cpuTime, out long workingSet)
        {
            try
            {
                cpuTime = process.TotalProcessorTime;
                workingSet = process.WorkingSet64;
                return true;
            }
            catch (Exception)
            {
                cpuTime = TimeSpan.Zero;
                workingSet = 0;
                return false;
            }
        }
    }
}

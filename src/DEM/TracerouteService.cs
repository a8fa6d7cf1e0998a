/*
 * Runs traceroutes on one background thread. Schedule feeds schedules into a blocking queue, and
 * the thread started by Start takes them one at a time and traces each. Each result dictionary is
 * tagged with its schedule id and put on a second queue, which DequeueResults drains. Shutdown
 * cancels the token the pending Take waits on, which ends the loop. A failed trace still yields a
 * result holding the host and the error message, so each schedule taken produces exactly one
 * result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using log4net;

namespace Aggregator.Agent.DEM
{
    /// <summary>
    /// Singleton reached through Instance; the private constructor keeps other code from creating a
    /// second pair of queues.
    /// </summary>
    internal sealed class TracerouteService : IServiceHost
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TracerouteService));

        private static readonly TracerouteService instance = new TracerouteService();

        internal static TracerouteService Instance => instance;

        /// <summary>
        /// Work queue between Schedule callers and the worker thread; Take blocks the worker while
        /// it is empty.
        /// </summary>
        private readonly BlockingCollection<TracerouteSchedule> pending = new BlockingCollection<TracerouteSchedule>();
        /// <summary>
        /// Finished results waiting for DequeueResults; it is concurrent so the worker can enqueue
        /// while another thread drains.
        /// </summary>
        private readonly ConcurrentQueue<Dictionary<string, object>> results = new ConcurrentQueue<Dictionary<string, object>>();
        private CancellationTokenSource stop;

        private TracerouteService() { }

        public void Start()
        {
            // A fresh source per Start; the token is captured before the thread starts, so Run
            // watches this source.
            stop = new CancellationTokenSource();
            var token = stop.Token;
            // Background thread, so it does not keep the process alive at exit.
            new Thread(() => Run(token)) { IsBackground = true, Name = "traceroute" }.Start();
        }

        public void Shutdown()
        {
            // Null-conditional because Shutdown may come before Start; cancelling makes the
            // blocked Take throw OperationCanceledException.
            stop?.Cancel();
        }

        internal void Schedule(IEnumerable<TracerouteSchedule> schedules)
        {
            foreach (var schedule in schedules)
            {
                // Add does not block here because the collection was created without a bounded
                // capacity.
                pending.Add(schedule);
            }
        }

        /// <summary>
        /// Returns everything queued at the moment of the call, oldest first, or an empty list when
        /// nothing is waiting; results that arrive later stay for the next call.
        /// </summary>
        internal List<Dictionary<string, object>> DequeueResults()
        {
            var ret = new List<Dictionary<string, object>>();
            Dictionary<string, object> result;
            while (results.TryDequeue(out result))
            {
                ret.Add(result);
            }
            return ret;
        }

        private void Run(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    // Waits for the next schedule. Cancellation throws out of the loop to the
                    // outer catch, and a trace already running still finishes and is enqueued
                    // first.
                    var schedule = pending.Take(token);
                    Dictionary<string, object> result;
                    try
                    {
                        result = new Traceroute().Trace(schedule);
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Traceroute {0} to {1} caught an exception: {2}", schedule.Id, schedule.Fqdn, ex.Message);
                        // Error result in a shape the caller can read, so a failed trace is
                        // reported instead of lost.
                        result = new Dictionary<string, object> { { "host", schedule.Fqdn }, { "error", ex.Message } };
                    }
                    // Set after both branches so every result, success or error, carries the
                    // schedule id.
                    result["id"] = schedule.Id;
                    results.Enqueue(result);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Info("Shutdown");
            }
        }
    }
}

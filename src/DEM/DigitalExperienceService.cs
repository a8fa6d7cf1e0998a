/*
 * Runs one round of monitor checks and hands the results to a consumer through a locked queue.
 * Check splits the schedules by service key. Keys starting with "icmp.ping" run in this process
 * through commands from the plugin cache. The rest first get their IP refreshed through
 * DnsService, then go to the Python bridge in one call whose JSON reply is mapped back to
 * schedules. Both paths append to one list, which is queued as a single batch that
 * DequeueCheckResult later removes oldest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.DEM.Plugins;
using Aggregator.Agent.Services;
using log4net;
using Newtonsoft.Json;


namespace Aggregator.Agent.DEM
{
    internal sealed class DigitalExperienceService
    {
        /// <summary>
        /// Each entry is the whole result list of one Check call; the producer and the consumer
        /// both lock on this queue itself.
        /// </summary>
        private readonly Queue<List<CheckResult>> _checkResultQueue = new Queue<List<CheckResult>>();
        private readonly PluginCache pluginCache = new PluginCache();
        private readonly ILog Log = LogManager.GetLogger(typeof(DigitalExperienceService));

        private static readonly DigitalExperienceService instance = new DigitalExperienceService();

        internal static DigitalExperienceService Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Returns how many results this round produced, which can be fewer than the schedules
        /// given because failed or unmatched checks add nothing; the batch is queued even when
        /// empty.
        /// </summary>
        internal int Check(IEnumerable<MonitorSchedule> schedules)
        {
            var results = new List<CheckResult>();
            var inprocSchedules = schedules.Where(tr => tr.ServiceTextkey.StartsWith("icmp.ping"));
            var bridgeSchedules = schedules.Except(inprocSchedules);
            var bridge = ServiceLocator.Instance.GetService<IPythonBridge>();

            if (bridgeSchedules.Any())
            {
                bridgeSchedules.ForEach(each => DnsService.RefreshIp(each));
                var bridgeResult = bridge.Check(bridgeSchedules);
                // A null or empty bridge reply leaves every bridge schedule without a result.
                if (!string.IsNullOrEmpty(bridgeResult))
                {
                    ParseBridgeResponse(results, bridgeResult, bridgeSchedules);
                }
            }

            RunInproc(inprocSchedules, results);

            lock (_checkResultQueue)
            {
                _checkResultQueue.Enqueue(results);
            }

            bridge.Update();

            return results.Count;
        }

        /// <summary>
        /// Returns null, not an empty list, when no batch is waiting.
        /// </summary>
        internal List<CheckResult> DequeueCheckResult()
        {
            List<CheckResult> ret = null;
            lock (_checkResultQueue)
            {
                if (_checkResultQueue.Count > 0)
                {
                    ret = _checkResultQueue.Dequeue();
                }
            }
            return ret;
        }

        private void RunInproc(IEnumerable<MonitorSchedule> inprocSchedules, List<CheckResult> results)
        {
            foreach (var schedule in inprocSchedules)
            {
                Log.DebugFormat("Running inproc mp id {0} for {1}", schedule.MonitorPointId, schedule.ServiceTextkey);
                // A failure in one schedule is logged and skipped, so the remaining in-process
                // schedules still run; the failed one adds no result.
                try
                {
                    var command = pluginCache.GetCommand(schedule.ServiceTextkey);
                    results.Add(command.Collect(schedule));
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Check for schedule {0} generated an exception", JsonConvert.SerializeObject(schedule));
                    Log.ErrorFormat("Exception message: {0}", ex.Message);
			    }
            }
        }

        private void ParseBridgeResponse(List<CheckResult> results, string bridgeResult, IEnumerable<MonitorSchedule> bridgeSchedules)
        {
            Log.Debug("Received from bridge:");
            Log.Debug(bridgeResult);
            var responses = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(bridgeResult);

            foreach (var dict in responses)
            {
                try
                {
                    // Json.NET gives whole numbers as long and fractional ones as double, so these
                    // unboxing casts need exactly those types; a missing key or another type
                    // throws and drops only this item.
                    long scheduleId = (long)dict["schedule_id"];
                    // Reply items whose schedule id matches no bridge schedule are ignored.
                    MonitorSchedule schedule = bridgeSchedules.Where(sched => sched.GlobalScheduleId == scheduleId).FirstOrDefault();

                    if (schedule != null)
                    {
                        DateTime startTime = TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse(dict["start_time"] as string));
                        results.Add(new CheckResult
                        {
                            MonitorPointId = schedule.MonitorPointId,
                            Result = (float)(long)dict["result"],
                            StartTime = startTime, // This "UoW time" is local time.  result.startTime is UTC.
                            Metadata = dict["metadata"] as string,
                            Duration = (double)dict["duration"]
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Parsing bridge item {0} generated an exception", JsonConvert.SerializeObject(dict));
                    Log.ErrorFormat("Exception message: {0}", ex.Message);
				}
            }
        }
    }
}

/*
 * Runs an ICMP check for a monitor schedule and reports it as a CheckResult: 1 with the round trip
 * in seconds on success, otherwise 0 with the ping status as metadata. A successful host can still
 * be failed by an optional packet_loss_threshold in the schedule metadata, measured with ten
 * further pings. Any exception raised inside the try yields 0, zero duration and "Host
 * unreachable".
 */
using System;
using System.Net.NetworkInformation;
using Aggregator.Agent.Core;
using log4net;

namespace Aggregator.Agent.DEM.Plugins
{
    internal sealed class PingPlugin : AbstractPlugin
    {
        /// <summary>
        /// The value of ServiceClass is the key under which plugin discovery registers this plugin.
        /// </summary>
        [CacheKey]
        public override string ServiceClass
        {
            get { return "icmp.ping"; }
        }

        public override string Textkey
        {
            get { return ServiceClass; }
        }

        internal override CheckResult Collect(MonitorSchedule schedule)
        {
            DemOptions options = DemOptions.Instance;

            DnsService.RefreshIp(schedule);

            CheckResult result = new CheckResult {MonitorPointId = schedule.MonitorPointId, StartTime = DateTime.UtcNow};
            using (Ping ping = new Ping())
            {
                try
                {
                    string ipAddress = schedule.IPAddress;
                    // Falls back to the host name when no address is set, since Ping.Send accepts
                    // either.
                    if (string.IsNullOrEmpty(ipAddress))
                    {
                        ipAddress = schedule.Fqdn;
                    }

                    PingReply reply = ping.Send(ipAddress, options.PingTimeout);

                    reply.Log(Log, ipAddress);

                    result.Result = reply.Status == IPStatus.Success ? 1 : 0;
                    // RoundtripTime is in milliseconds, so for example 25 ms becomes 0.025.
                    result.Duration = reply.RoundtripTime/1000.0;
                    result.Metadata = reply.Status == IPStatus.Success ? string.Empty : reply.Status.ToString();
                    var metadata = schedule.GetMetadata();
                    // The extra loss test runs only after a successful first ping, so a failed
                    // host keeps its status text as metadata.
                    if (result.Result != 0 && metadata.ContainsKey("packet_loss_threshold"))
                    {
                        var loss_threshold = (double) metadata["packet_loss_threshold"];
                        int failed = 0;
                        for (int p = 0; p < 10; p++)
                        {
                            reply = ping.Send(ipAddress, options.PingTimeout);
                            if (reply.Status != IPStatus.Success)
                            {
                                failed++;
                            }
                        }

                        // For example, 3 failures out of 10 give 30, which fails the check against
                        // a threshold of 20 and reports "30% packet loss"; a loss equal to the
                        // threshold passes.
                        var loss = ((double)failed/10)*100;

                        if (loss > loss_threshold)
                        {
                            result.Result = 0;
                            result.Metadata = string.Format("{0}% packet loss", loss);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Send raised an exception for mp {0} fqdn {1} ip {2}: {3}", schedule.MonitorPointId,
                                    schedule.Fqdn, schedule.IPAddress, ex.Message);
                    result.Result = 0;
                    result.Metadata = "Host unreachable";
                    result.Duration = 0;
                }
            }

            return result;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(PingPlugin));
    }
}

/*
 * Builds a traceroute report as a nested dictionary holding the resolved target, a local source
 * address, a UTC start time and one entry per hop. Each TTL from 1 up to the configured maximum is
 * probed by Hop with several echo requests sharing one PingOptions. The loop stops at the first
 * hop where any request reaches the target. For each hop it records the loss percentage, the
 * answering host and the average reply time in milliseconds.
 */
using Aggregator.Agent.Core;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Aggregator.Agent.DEM
{
    public sealed class Traceroute
    {
        /// <summary>
        /// Filled once per instance with 32 random bytes and sent as the payload of every echo
        /// request.
        /// </summary>
        private readonly byte[] pingBuffer;
        /// <summary>
        /// Shared with Hop: Trace sets Ttl here before each hop, so every send in Hop carries that
        /// hop's TTL.
        /// </summary>
        private readonly PingOptions options;
        private const string UnknownHost = "???";
        private const int BufferSize = 32;
        private static readonly Random generator = new Random();

        public Dictionary<string, object> Trace(TracerouteSchedule schedule)
        {
            // Any IpType other than "v4" selects IPv6.
            AddressFamily family = "v4" == schedule.IpType ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
            Dictionary<string, object> json = new Dictionary<string, object>();
            IPAddress target = null;
            // A literal address is used as given without family filtering, while a name is
            // resolved and one matching address is picked at random.
            if (!IPAddress.TryParse(schedule.Fqdn, out target))
            {
                target = Filter(Dns.GetHostEntry(schedule.Fqdn).AddressList, family);
            }
            json["host"] = target.ToString();
            // An empty name asks DNS for the local host's addresses, and null is stored when none
            // has the requested family.
            json["source"] = Filter(Dns.GetHostAddresses(string.Empty), family)?.ToString();
            json["start_time"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            List<Dictionary<string, object>> hops = new List<Dictionary<string, object>>();
            int maxTtl = DemOptions.Instance.TracerouteMaxTTL;
            using (Ping ping = new Ping())
            {
                for (int i = 1; i <= maxTtl; i++)
                {
                    options.Ttl = i;
                    TraceHop hop = new TraceHop(i);
                    // Hop returns true while the target is still missed, so the negation marks the
                    // last hop.
                    bool targetReached = !Hop(ping, target, ref hop);
                    hops.Add(new Dictionary<string, object>() {{"loss", hop.Loss}, {"host", new object[] {hop.Host}}, {"avg", hop.Average}, {"hop", hop.Number}});
                    if (targetReached)
                    {
                        break;
                    }
                }
            }
            json["trace"] = hops;
            return json;
        }

        public Traceroute()
        {
            pingBuffer = new byte[BufferSize];
            generator.NextBytes(pingBuffer);
            options = new PingOptions { DontFragment = true };
        }

        /// <summary>
        /// Throws on a null or empty list; otherwise returns a random address of the given family
        /// that is not IPv6 link-local, or null when none qualifies.
        /// </summary>
        private IPAddress Filter(IEnumerable<IPAddress> addresses, AddressFamily family)
        {
            if (addresses == null)
            {
                throw new ArgumentNullException("addresses");
            }
            if (!addresses.Any())
            {
                throw new ArgumentException("Addresses must not be empty");
            }
            var random = new Random();
            return addresses
                .Where(addr => addr.AddressFamily == family && !addr.IsIPv6LinkLocal)
                .OrderBy(x => random.Next())
                .FirstOrDefault();
        }

        private bool Hop(Ping ping, IPAddress targetIp, ref TraceHop hop)
        {
            DemOptions options = DemOptions.Instance;
            Stopwatch sw = new Stopwatch();
            int samples = options.TracerouteHopSamples;
            bool targetMissed = true;
            double[] results = new double[samples];
            double loss = 0;
            IPAddress address = null;
            for (int i = 0; i < samples; i++)
            {
                sw.Start();
                PingReply reply = ping.Send(targetIp, options.PingTimeout, pingBuffer, this.options);
                sw.Stop();
                if (address == null)
                {
                    address = reply.Address;
                }
                // TtlExpired counts as an answer from an intermediate router, while only Success
                // means the target itself replied.
                if (reply.Status == IPStatus.Success || IPStatus.TtlExpired == reply.Status)
                {
                    results[i] = sw.ElapsedMilliseconds;
                    if (reply.Status == IPStatus.Success)
                    {
                        targetMissed = false;
                    }
                }
                else
                {
                    results[i] = 0;
                    loss++;
                }
                sw.Reset();
            }
            string host = UnknownHost;
            if (address != null)
            {
                try
                {
                    IPHostEntry entry = Dns.GetHostEntry(address);
                    // Formats the host as name(address), or as the bare address when the lookup
                    // gives no name or fails.
                    host = string.IsNullOrEmpty(entry.HostName) ? address.ToString() : string.Format("{0}({1})", entry.HostName, address);
                }
                catch
                {
                    host = address.ToString();
                }
            }
            hop.Host = host;
            hop.Loss = (loss / samples) * 100;
            // The average covers answered samples only: with 3 samples of 10 ms, 20 ms and one
            // loss, loss is 33.3 and the average is 15; when all samples are lost, the average is
            // 0.
            hop.Average = loss < samples ? results.Sum() / (samples - loss) : 0;
            return targetMissed;
        }
    }
}

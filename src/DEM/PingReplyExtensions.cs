/*
 * Logs a ping reply against the given address: a successful reply at debug level with its
 * round-trip time, and any other status at error level.
 */
using System.Net.NetworkInformation;
using log4net;

namespace Aggregator.Agent.DEM
{
    internal static class PingReplyExtensions
    {
        internal static void Log(this PingReply reply, ILog log, string address)
        {
            if (reply.Status == IPStatus.Success)
            {
                log.DebugFormat("Reply from {0} - Status: {1} RTT: {2}", address, reply.Status, reply.RoundtripTime);
            }
            else
            {
                log.ErrorFormat("Ping reply from {0} returned error status {1}", address, reply.Status);
            }
        }
    }
}

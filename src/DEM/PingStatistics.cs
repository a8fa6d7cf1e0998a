/*
 * Immutable pair of ping figures; jitter can be absent, while packet loss always has a value.
 */
namespace Aggregator.Agent.DEM
{
    internal sealed class PingStatistics
    {
        internal float? Jitter { get; private set; }
        internal float PacketLoss { get; private set; }

        internal PingStatistics(float? jitter, float packetLoss)
        {
            Jitter = jitter;
            PacketLoss = packetLoss;
        }
    }
}

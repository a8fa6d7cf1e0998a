/*
 * Worker state notifications marking start and end, with None as zero.
 */
namespace Aggregator.Agent.Services
{
    public enum WorkerStateNotification
    {
        None = 0,
        Start,
        End
    }
}

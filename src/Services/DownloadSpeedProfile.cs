/*
 * Connection speed tiers from dialup to fiber, with None as zero.
 */
namespace Aggregator.Agent.Services
{
    public enum DownloadSpeedProfile
    {
        None = 0,
        Dialup,
        Broadband,
        Fiber
    }
}

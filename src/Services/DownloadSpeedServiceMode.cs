/*
 * Download speed service modes: Off, the zero default, or Speedtest.
 */
namespace Aggregator.Agent.Services
{
    public enum DownloadSpeedServiceMode
    {
        Off = 0,
        Speedtest
    }
}

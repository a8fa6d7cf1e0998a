// Stand-in for the SpeedTest.Net package (not served here): a download profile. Instead of the speedtest.net server
// list it downloads from the URLs in Servers (the comma-separated setting SPEEDTEST_SERVERS of the environment, by default
// a file the cloud stand-in serves on 127.0.0.1); the profile sets how many bytes each timed download fetches.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpeedTest.Net.Helpers
{
    public sealed class DownloadConfiguration
    {
        public static List<string> Servers { get; set; } =
            (Environment.GetEnvironmentVariable("SPEEDTEST_SERVERS") ?? "http://127.0.0.1:8750/files/speedtest.bin").Split(',').ToList();

        public static DownloadConfiguration Dialup => new DownloadConfiguration(64 * 1024, 256 * 1024);
        public static DownloadConfiguration Broadband => new DownloadConfiguration(1024 * 1024, 4 * 1024 * 1024);
        public static DownloadConfiguration Fiber => new DownloadConfiguration(4 * 1024 * 1024, 16 * 1024 * 1024);

        public int[] DownloadSizes { get; }

        private DownloadConfiguration(params int[] downloadSizes)
        {
            DownloadSizes = downloadSizes;
        }
    }
}

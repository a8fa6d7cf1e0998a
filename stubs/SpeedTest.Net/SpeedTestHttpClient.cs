// Stand-in for the SpeedTest.Net package (not served here): times real HTTP downloads of the profile's sizes from each
// server of DownloadConfiguration.Servers that is not blacklisted (by URL or host) and returns the speed in Mb/s.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using SpeedTest.Net.Helpers;

namespace SpeedTest.Net
{
    public static class SpeedTestHttpClient
    {
        public static float? GetDownloadSpeed(IEnumerable<string> blacklist, DownloadConfiguration configuration)
        {
            var servers = DownloadConfiguration.Servers
                .Where(url => !blacklist.Contains(url) && !blacklist.Contains(new Uri(url).Host))
                .ToList();
            long bytes = 0;
            var elapsed = TimeSpan.Zero;
            Exception lastError = null;
            foreach (var url in servers)
            {
                foreach (var size in configuration.DownloadSizes)
                {
                    try
                    {
                        var timer = Stopwatch.StartNew();
                        bytes += Download(url, size);
                        elapsed += timer.Elapsed;
                    }
                    catch (WebException ex)
                    {
                        lastError = ex;
                    }
                }
            }
            if (bytes == 0 && lastError != null) throw lastError;
            if (bytes == 0) return null;
            return (float)(bytes * 8 / elapsed.TotalSeconds / 1000000);
        }

        private static long Download(string url, int size)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AddRange(0, size - 1);
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                var buffer = new byte[64 * 1024];
                long total = 0;
                int read;
                while (total < size && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, size - total))) > 0)
                {
                    total += read;
                }
                return total;
            }
        }
    }
}

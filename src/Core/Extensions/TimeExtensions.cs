/*
 * Formats times for log messages.
 */
using System;

namespace Aggregator.Agent.Core.Extensions
{
    public static class TimeExtensions
    {
        public static string FormatElapsed(this TimeSpan elapsed)
        {
            // 1.23456 seconds gives "in 1.235 s".
            return string.Format("in {0:0.000} s", elapsed.TotalSeconds);
        }

        public static string DetailedTime(this DateTime time)
        {
            // Millisecond precision on a 24-hour clock, with no time zone in the output.
            return time.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }
}

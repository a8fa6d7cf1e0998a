/*
 * Converts a DateTime to whole seconds since the Unix epoch.
 */
using System;

namespace Aggregator.Agent.Core.SystemInfo
{
    internal static class PosixTime
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        internal static int ToPosixTimeStamp(this DateTime time)
        {
            // Local times are converted to UTC first, and fractional seconds are truncated by the
            // int cast.
            return (int)(time.ToUniversalTime() - Epoch).TotalSeconds;
        }
    }
}

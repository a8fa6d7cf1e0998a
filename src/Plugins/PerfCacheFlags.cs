/*
 * Bit flags that combine: WaitIfNew | PerformMap equals 3.
 */
using System;

namespace Aggregator.Agent.Plugins
{
    [Flags]
    internal enum PerfCacheFlags
    {
        None = 0,
        WaitIfNew = 1,
        PerformMap = 2
    }
}

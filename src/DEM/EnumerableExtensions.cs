/*
 * Adds ForEach to any sequence, running the action on each item in order; an exception from the
 * action stops the loop.
 */
using System;
using System.Collections.Generic;

namespace Aggregator.Agent.DEM
{
    internal static class EnumerableExtensions
    {
        internal static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}

/*
 * Returns a shuffled copy of a string list by ordering on random keys from one shared generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aggregator.Agent.Core.Services
{
    public static class ListExtensions
    {
        private static readonly Random random = new Random();

        public static List<string> Randomize(this List<string> items)
        {
            // Random is not thread-safe, and this one instance is shared by every caller.
            lock (random)
            {
                return items.OrderBy(each => random.Next()).ToList();
            }
        }
    }
}

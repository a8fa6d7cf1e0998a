/*
 * A boolean that threads can share, stored as an int so that Interlocked can test and update it
 * atomically.
 */
using System.Threading;

namespace Aggregator.Agent.Core.Utilities
{
    public sealed class AtomicFlag
    {
        private int value;

        public AtomicFlag(bool set)
        {
            value = set ? 1 : 0;
        }

        public bool IsSet => 1 == Volatile.Read(ref value);

        /// <summary>
        /// Returns true only for the caller that changes the flag from clear to set; further calls
        /// return false until Clear.
        /// </summary>
        public bool Set()
        {
            return 0 == Interlocked.CompareExchange(ref value, 1, 0);
        }

        public void Clear()
        {
            Interlocked.Exchange(ref value, 0);
        }
    }
}

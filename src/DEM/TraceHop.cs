/*
 * Value type for one numbered hop: only the constructor sets the number, while host, loss and
 * average are open fields.
 */
namespace Aggregator.Agent.DEM
{
    internal struct TraceHop
    {
        private int number;
        internal int Number
        {
            get { return number; }
            private set { number = value; }
        }

        internal string Host;
        internal double Loss;
        internal double Average;

        internal TraceHop(int number) : this()
        {
            Number = number;
        }
    }
}

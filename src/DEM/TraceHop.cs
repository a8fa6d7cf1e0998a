namespace Aggregator.Agent.DEM
{
    internal struct TraceHop
    {
        private int dw;
        internal int Number
        {
            get { return dw; }
            private set { dw = value; }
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

/*
 * Kinds of update counts, important or optional, with None as zero.
 */
namespace Aggregator.Agent.Plugins
{
    internal enum UpdatesCountTypes
    {
        None = 0,
        Important,
        Optional
    }
}

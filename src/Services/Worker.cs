/*
 * Worker kinds, discovery and collection, with None as the zero default.
 */
namespace Aggregator.Agent.Services
{
    public enum Worker
    {
        None = 0,
        Discovery,
        Collection
    }
}

/*
 * Collection modes: Parallel, the zero default, or Serial.
 */
namespace Aggregator.Agent.Workers
{
    internal enum CollectionStrategy
    {
        Parallel = 0,
        Serial
    }
}

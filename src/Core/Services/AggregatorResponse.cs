/*
 * Result of an aggregator call; Ok marks success and Content holds the body.
 */
namespace Aggregator.Agent.Core.Services
{
    public class AggregatorResponse
    {
        public bool Ok { get; set; }
        public string Content { get; set; }
    }
}

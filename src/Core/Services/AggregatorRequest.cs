/*
 * Carries the settings for one aggregator call: the endpoint path, an optional server key header,
 * a timeout in milliseconds, and the sink for failures.
 */
namespace Aggregator.Agent.Core.Services
{
    public class AggregatorRequest
    {
        public AggregatorRequest(IErrorMessageSink errors)
        {
            Errors = errors;
        }

        public IErrorMessageSink Errors { get; }
        public string Endpoint { get; set; }
        public string ServerKey { get; set; }
        public int Timeout { get; set; }
    }
}

/*
 * Stamps each RestSharp request it authenticates with an X-Server-Key header, using the given key
 * or, by default, the current agent context's key.
 */
using Aggregator.Agent.Context;
using RestSharp;
using RestSharp.Authenticators;

namespace Aggregator.Agent.Util
{
    internal sealed class AggregatorAuthenticator : IAuthenticator
    {
        private readonly string serverKey;

        public AggregatorAuthenticator(string serverKey)
        {
            this.serverKey = serverKey;
        }

        public AggregatorAuthenticator() : this(AgentContext.Current.ServerKey)
        {
        }

        public void Authenticate(IRestClient client, IRestRequest request)
        {
            // A null key still sends the header, with an empty value.
            request.AddHeader("X-Server-Key", serverKey ?? string.Empty);
        }
    }
}

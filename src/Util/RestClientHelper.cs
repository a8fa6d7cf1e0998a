/*
 * Sends GET and JSON POST requests to the first configured aggregator URL and returns the body
 * parsed as a JSON token. Both public methods go through Execute, which builds a new RestClient
 * for each call with the given authenticator and the context's timeout. Exceptions, non-success
 * responses and bodies of another token type all come back as null, with the first two logged, so
 * callers must check for null.
 */
using System;
using System.Linq;
using Aggregator.Agent.Context;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Serializers;

namespace Aggregator.Agent.Util
{
    internal sealed class RestClientHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RestClientHelper));

        public T Get<T>(string endpoint, AggregatorAuthenticator authenticator) where T : JToken
        {
            return Execute<T>(new RestRequest(endpoint, Method.GET), authenticator);
        }

        public T Post<T>(string endpoint, AggregatorAuthenticator authenticator, Action<IRestRequest> build) where T : JToken
        {
            var request = new RestRequest(endpoint, Method.POST)
            {
                RequestFormat = DataFormat.Json,
                JsonSerializer = new NewtonsoftJsonSerializer()
            };
            // The caller adds the body and parameters here; the serializer set above turns an
            // object body into JSON with Newtonsoft.
            build(request);
            return Execute<T>(request, authenticator);
        }

        private static T Execute<T>(IRestRequest request, AggregatorAuthenticator authenticator) where T : JToken
        {
            try
            {
                // An empty URL list makes First throw, which ends as a logged null.
                var client = new RestClient(AgentContext.Current.AggregatorUrls.First())
                {
                    Authenticator = authenticator,
                    Timeout = AgentContext.Current.AggregatorTimeout
                };
                var response = client.Execute(request);
                if (!response.IsSuccessful)
                {
                    Log.ErrorFormat("{0} {1} failed: {2} {3}", request.Method, request.Resource, (int)response.StatusCode, response.ErrorMessage ?? response.Content);
                    return null;
                }
                // The as-cast gives null when the body parses to another token kind, such as an
                // array when T is JObject; malformed JSON throws and is caught below.
                return JToken.Parse(response.Content) as T;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("{0} {1} caught an exception: {2}", request.Method, request.Resource, ex.Message);
                return null;
            }
        }

        private sealed class NewtonsoftJsonSerializer : ISerializer
        {
            public string ContentType { get; set; } = "application/json";

            public string Serialize(object obj)
            {
                return JsonConvert.SerializeObject(obj);
            }
        }
    }
}

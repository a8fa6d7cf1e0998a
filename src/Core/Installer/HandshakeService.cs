/*
 * Registers an install with the aggregator. It posts the manifest properties, plus version and
 * hostname, as JSON to the handshake endpoint, and returns a map with the keys ServerKey and
 * Error. Errors can come from the request through the sink, from the answer's error field, or from
 * parsing the answer, and each later source replaces an earlier one in Error.
 */
using System;
using System.Collections.Generic;
using Aggregator.Agent.Core.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aggregator.Agent.Core.Installer
{
    public sealed class HandshakeService
    {
        private const int Timeout = 30000;

        public IDictionary<string, string> Handshake(AbstractInstallLog log, HandshakeRequest request, Dictionary<string, string> manifestProperties)
        {
            // Both keys exist from the start, null until set, so callers can index them without
            // checking.
            var result = new Dictionary<string, string> { { "ServerKey", null }, { "Error", null } };
            // version and hostname are set after the manifest is copied, so they override manifest
            // keys of the same name.
            var body = new Dictionary<string, string>(manifestProperties)
            {
                ["version"] = request.Version,
                ["hostname"] = Environment.MachineName
            };
            var sink = new InstallLogSink(log);
            var aggregator = new BasicAggregatorService(new BasicAggregatorConfig { AggregatorUrls = request.Urls, ValidateCerts = true });
            AggregatorResponse response = aggregator.Post(new AggregatorRequest(sink) { Endpoint = "handshake", Timeout = Timeout },
                JsonConvert.SerializeObject(body));
            // LastError holds the last message the request sent to the sink, or null if it sent
            // none.
            result["Error"] = sink.LastError;
            // An empty answer returns at once, carrying only the sink's error.
            if (string.IsNullOrEmpty(response.Content)) { return result; }
            try
            {
                JObject answer = JObject.Parse(response.Content);
                result["ServerKey"] = (string)answer["server_key"];
                // An error in the answer replaces the sink's error, and an absent one keeps it. A
                // sink error "timeout" with the answer {"server_key":"k"} gives ServerKey "k" and
                // Error "timeout".
                result["Error"] = (string)answer["error"] ?? result["Error"];
            }
            catch (Exception e)
            {
                log.Log("Unable to read handshake answer {0}: {1}", response.Content, e.Message);
                // A parse failure replaces Error with the exception message.
                result["Error"] = e.Message;
            }
            return result;
        }

        private sealed class InstallLogSink : IErrorMessageSink
        {
            private readonly AbstractInstallLog log;

            public InstallLogSink(AbstractInstallLog log)
            {
                this.log = log;
            }

            public string LastError { get; private set; }

            public void Send(string msg)
            {
                // Only the latest message is kept.
                LastError = msg;
                log.Log(msg);
            }

            public void Send(string format, params object[] args)
            {
                Send(string.Format(format, args));
            }
        }
    }
}

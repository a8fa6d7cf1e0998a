/*
 * Aggregator client settings: base URLs tried in order, certificate validation, and hosts switched
 * from HTTP to HTTPS.
 */
using System.Collections.Generic;

namespace Aggregator.Agent.Core.Services
{
    public class BasicAggregatorConfig
    {
        public List<string> AggregatorUrls { get; set; }
        public bool ValidateCerts { get; set; }
        public List<string> SecureHosts { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Aggregator.Agent.Core.Installer;
using Aggregator.Agent.Core.Services;
using Aggregator.Agent.Logging;
using log4net;
using Xunit;

namespace Aggregator.Agent.Tests
{
    public class CloudClientTests
    {
        /// <summary>
        /// Records the messages so the test can check what the service reported.
        /// </summary>
        private sealed class Sink : IErrorMessageSink
        {
            public readonly List<string> Messages = new List<string>();
            public void Send(string msg) { Messages.Add(msg); }
            public void Send(string format, params object[] args) { Messages.Add(string.Format(format, args)); }
        }

        private static readonly AbstractInstallLog InstallLog = new ServiceInstallLogger(LogManager.GetLogger(typeof(CloudClientTests)));

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port. It is released at once, so a connection to it
            // is expected to be refused.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static IDictionary<string, string> Handshake(string url, Dictionary<string, string> properties)
        {
            HandshakeRequest request = HandshakeRequest.Create(InstallLog, new List<string> { url }, "1.2.3");
            return new HandshakeService().Handshake(InstallLog, request, properties);
        }

        [Fact]
        public void HandshakeReportsErrorAnswer()
        {
            // A 403 with an error body should give a null ServerKey and the cloud's error text.
            using (var cloud = new CloudListener { Status = 403 })
            {
                cloud.Answers["handshake"] = "{\"error\": \"unknown token\"}";
                IDictionary<string, string> result = Handshake(cloud.Url, new InstallerManifest("missing.manifest").Properties);

                Assert.Null(result["ServerKey"]);
                Assert.Equal("unknown token", result["Error"]);
            }
        }

        [Fact]
        public void HandshakeReportsConnectionFailure()
        {
            // Nothing listens on this port, which exercises the connection-failure path.
            IDictionary<string, string> result = Handshake(string.Format("http://127.0.0.1:{0}/", FreePort()), new Dictionary<string, string>());

            Assert.Null(result["ServerKey"]);
            Assert.Contains("handshake failed", result["Error"]);
        }

        [Fact]
        public void GetSendsServerKeyAndFallsOverToNextUrl()
        {
            // The first URL refuses connections and the second answers. The service should fall
            // over and report the refused URL to the sink.
            string refused = string.Format("http://127.0.0.1:{0}/", FreePort());
            using (var cloud = new CloudListener())
            {
                cloud.Answers["schedules"] = "{\"schedules\": []}";
                Sink sink = new Sink();
                BasicAggregatorService service = new BasicAggregatorService(new BasicAggregatorConfig { AggregatorUrls = new List<string> { refused, cloud.Url } });

                AggregatorResponse response = service.Get(new AggregatorRequest(sink) { Endpoint = "schedules", ServerKey = "key-1", Timeout = 5000 });

                Assert.True(response.Ok);
                Assert.Equal("{\"schedules\": []}", response.Content);
                // A recorded request is (endpoint, server key, body); a GET sends an empty body.
                Assert.Equal(Tuple.Create("schedules", "key-1", ""), cloud.Requests.Single());
                Assert.Contains(sink.Messages, each => each.Contains(refused));
            }
        }
    }
}

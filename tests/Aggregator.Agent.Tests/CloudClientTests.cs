using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.Installer;
using Aggregator.Agent.Core.Services;
using Aggregator.Agent.Logging;
using Aggregator.Agent.Services;
using log4net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aggregator.Agent.Tests
{
    public class CloudClientTests
    {
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly string Url = string.Format("http://127.0.0.1:{0}/", FreePort());
            public string Path, Body, ServerKey;

            public Listener(int status, byte[] answer)
            {
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    Path = context.Request.Url.AbsolutePath;
                    ServerKey = context.Request.Headers["X-Server-Key"];
                    using (StreamReader reader = new StreamReader(context.Request.InputStream)) { Body = reader.ReadToEnd(); }
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                });
            }

            public Listener(int status, string json) : this(status, Encoding.UTF8.GetBytes(json)) { }

            public void Dispose() { listener.Close(); }
        }

        private sealed class Sink : IErrorMessageSink
        {
            public readonly List<string> Messages = new List<string>();
            public void Send(string msg) { Messages.Add(msg); }
            public void Send(string format, params object[] args) { Messages.Add(string.Format(format, args)); }
        }

        private static readonly AbstractInstallLog InstallLog = new ServiceInstallLogger(LogManager.GetLogger(typeof(CloudClientTests)));

        private static int FreePort()
        {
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
            using (Listener cloud = new Listener(403, "{\"error\": \"unknown token\"}"))
            {
                IDictionary<string, string> result = Handshake(cloud.Url, new InstallerManifest("missing.manifest").Properties);

                Assert.Null(result["ServerKey"]);
                Assert.Equal("unknown token", result["Error"]);
            }
        }

        [Fact]
        public void HandshakeReportsConnectionFailure()
        {
            IDictionary<string, string> result = Handshake(string.Format("http://127.0.0.1:{0}/", FreePort()), new Dictionary<string, string>());

            Assert.Null(result["ServerKey"]);
            Assert.Contains("handshake failed", result["Error"]);
        }

        [Fact]
        public void GetSendsServerKeyAndFallsOverToNextUrl()
        {
            string refused = string.Format("http://127.0.0.1:{0}/", FreePort());
            using (Listener cloud = new Listener(200, "{\"schedules\": []}"))
            {
                Sink sink = new Sink();
                BasicAggregatorService service = new BasicAggregatorService(new BasicAggregatorConfig { AggregatorUrls = new List<string> { refused, cloud.Url } });

                AggregatorResponse response = service.Get(new AggregatorRequest(sink) { Endpoint = "schedules", ServerKey = "key-1", Timeout = 5000 });

                Assert.True(response.Ok);
                Assert.Equal("{\"schedules\": []}", response.Content);
                Assert.Equal("key-1", cloud.ServerKey);
                Assert.Equal("/schedules", cloud.Path);
                Assert.Contains(sink.Messages, each => each.Contains(refused));
            }
        }
    }
}

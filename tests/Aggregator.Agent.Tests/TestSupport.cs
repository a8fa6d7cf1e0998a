using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Aggregator.Agent.Context;
using Aggregator.Agent.Services;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
// Whichever assembly asks log4net first configures it: this one reads the program's log4net.config too.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config")]

namespace Aggregator.Agent.Tests
{
    /// <summary>
    /// A local HTTP listener on 127.0.0.1 answering each path with a canned body and recording what it receives.
    /// </summary>
    internal sealed class CloudListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; }
        public int Status { get; set; } = 200;
        public Dictionary<string, string> Answers { get; } = new Dictionary<string, string>();
        public List<Tuple<string, string, string>> Requests { get; } = new List<Tuple<string, string, string>>();

        public CloudListener()
        {
            // Binding port 0 lets the OS pick an unused port. The probe is stopped so HttpListener
            // can bind that same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = string.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContext throws. Returning here ends the
                // background thread.
                try { context = listener.GetContext(); } catch { return; }
                // Slashes are trimmed, so Answers keys are written as "countermeasure" or
                // "files/agent.zip".
                var path = context.Request.Url.AbsolutePath.Trim('/');
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // This thread adds requests while the tests read them (WaitFor takes the same
                // lock).
                lock (Requests) { Requests.Add(Tuple.Create(path, context.Request.Headers["X-Server-Key"], body)); }
                string answer;
                // Status applies only to paths that have an answer. Every other path gets 404 with
                // a "{}" body.
                context.Response.StatusCode = Answers.TryGetValue(path, out answer) ? Status : 404;
                var bytes = Encoding.UTF8.GetBytes(answer ?? "{}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Sets the agent up as Program.Main and Conductor.Start do, with the settings pointed at a listener.
    /// </summary>
    internal static class Agent
    {
        static Agent()
        {
            // InitializeRegistry is private and static on Program, so it is reached by reflection.
            // The static constructor runs once, before the first Load.
            typeof(DependencyRegistry).Assembly.GetType("Aggregator.Agent.Program")
                .GetMethod("InitializeRegistry", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // Empty settings give AgentContext.Current a value before the services below are
            // created.
            Load(new JObject());
            ServiceLocator.Instance.AddService<ICloudService>(new AggregatorCloudService());
            LocalStorageService.Instance.Initialize();
        }

        internal static void Load(JObject settings, string serverKey = "test-key")
        {
            AgentContext.Load(new SettingsLoader(settings));
            // Tests check this key against the X-Server-Key header the listener records.
            AgentContext.Current.ServerKey = serverKey;
        }

        internal static void Load(CloudListener cloud, string serverKey = "test-key")
        {
            Load(new JObject { ["AggregatorUrls"] = new JArray(cloud.Url), ["AggregatorTimeout"] = 5000 }, serverKey);
        }

        private sealed class SettingsLoader : IAgentContextLoader
        {
            private readonly JObject settings;

            internal SettingsLoader(JObject settings) { this.settings = settings; }

            public AgentContext Load(AgentContext context)
            {
                context.Config = new AgentConfig(settings);
                return context;
            }

            public AgentContext LoadFromCloudOnDiscovery(AgentContext context)
            {
                // Only the initial load is replaced. Discovery still goes through the default
                // loader.
                return new DefaultAgentContextLoader().LoadFromCloudOnDiscovery(context);
            }
        }
    }
}

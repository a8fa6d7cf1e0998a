using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.Plugins;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aggregator.Agent.Tests
{
    /// <summary>
    /// Each test gets its own listener on a free port. It plays a Tomcat manager that requires
    /// basic auth as agent:manager-pass.
    /// </summary>
    public class TomcatJmxTests : IDisposable
    {
        /// <summary>
        /// Connector names keep their quotes as &amp;quot;, but the tests pass and expect them
        /// unquoted. The assertions use these values: 3 busy threads on 8080, 7 requests on 8081,
        /// and 171900376 free memory.
        /// </summary>
        private const string Status = @"<?xml version=""1.0"" encoding=""utf-8""?><status>
<jvm><memory free=""171900376"" total=""230686720"" max=""6312427520""/></jvm>
<connector name=""&quot;http-nio-8080&quot;""><threadInfo maxThreads=""200"" currentThreadCount=""10"" currentThreadsBusy=""3""/>
<requestInfo maxTime=""13"" processingTime=""27"" requestCount=""42"" errorCount=""5"" bytesReceived=""0"" bytesSent=""30422""/><workers/></connector>
<connector name=""&quot;http-nio-8081&quot;""><threadInfo maxThreads=""200"" currentThreadCount=""10"" currentThreadsBusy=""0""/>
<requestInfo maxTime=""0"" processingTime=""0"" requestCount=""7"" errorCount=""0"" bytesReceived=""0"" bytesSent=""0""/><workers/></connector>
</status>";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> answers = new Dictionary<string, string>();
        private readonly int port;

        public TomcatJmxTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Configure("manager-pass");
        }

        private void Configure(string password)
        {
            // One section is given to all three plugin names, so each plugin finds the same host,
            // port and credentials.
            var section = new JObject { ["host"] = "127.0.0.1", ["port"] = port.ToString(), ["user"] = "agent", ["password"] = password };
            Agent.Load(new JObject { ["tomcat"] = section, ["tomcat_jmx"] = section, ["jmx"] = section });
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                string answer;
                // Only the credentials set up by the constructor pass. WrongPasswordGivesNull
                // depends on this.
                var authorized = context.Request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("agent:manager-pass"));
                // Keys match the unescaped path and query, so answers can be written with the raw
                // quotes and commas of jmxproxy queries.
                var found = answers.TryGetValue(Uri.UnescapeDataString(context.Request.Url.PathAndQuery), out answer);
                // Auth is checked before the path, so a wrong password gets 401 even on a known
                // path.
                context.Response.StatusCode = !authorized ? 401 : found ? 200 : 404;
                var bytes = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static float? Collect(IPlugin plugin, string pluginName, string resource, string option)
        {
            // The schedule textkey is "plugin.resource". The option carries the connector or MBean
            // name.
            return plugin.CollectMetric(new PluginResource { PluginName = pluginName, ResourceTextKey = resource }, new PluginResourceSchedule(1, pluginName + "." + resource) { Option = option });
        }

        [Fact]
        public void Tomcat_ReadsTheNamedConnectorsValueAndOffersTheConnectors()
        {
            answers["/manager/status?XML=true"] = Status;

            Assert.Equal(3f, Collect(new TomcatPlugin(), "tomcat", "threadInfo.currentThreadsBusy", "http-nio-8080"));
            Assert.Equal(7f, Collect(new TomcatPlugin(), "tomcat", "requestInfo.requestCount", "http-nio-8081"));
            // Memory sits outside any connector, so no option is needed.
            Assert.Equal(171900376f, Collect(new TomcatPlugin(), "tomcat", "memory.free", null));
            var options = new TomcatPlugin().Discover(new PluginResource { PluginName = "tomcat", ResourceTextKey = "requestInfo.bytesSent" });
            Assert.Equal(new[] { "http-nio-8080", "http-nio-8081" }, options["options"]);
        }

        [Fact]
        public void TomcatJmx_ReadsTheCatalinaAttributeThroughTheProxy()
        {
            // The option names the pool without quotes. The get request answered here carries the
            // quoted name from the qry listing.
            answers["/manager/jmxproxy?qry=Catalina:type=ThreadPool,*"] = "OK - Number of results: 2\n\nName: Catalina:type=ThreadPool,name=\"http-nio-8080\"\r\nmaxThreads: 200\r\n\r\nName: Catalina:type=ThreadPool,name=\"http-nio-8081\"\r\nmaxThreads: 200\r\n";
            answers["/manager/jmxproxy?get=Catalina:type=ThreadPool,name=\"http-nio-8081\"&att=currentThreadsBusy"] = "OK - Attribute get 'Catalina:type=ThreadPool,name=\"http-nio-8081\"' - currentThreadsBusy = 4\n";

            Assert.Equal(4f, Collect(new TomcatJmxPlugin(), "tomcat_jmx", "ThreadPool.currentThreadsBusy", "Catalina:type=ThreadPool,name=http-nio-8081"));
            // With no option there is no MBean to read, and the value is null.
            Assert.Null(Collect(new TomcatJmxPlugin(), "tomcat_jmx", "ThreadPool.currentThreadsBusy", null));
        }

        [Fact]
        public void Jmx_JvmModeReadsJavaLangCompositeKey()
        {
            answers["/manager/jmxproxy?qry=java.lang:type=Memory,*"] = "OK - Number of results: 1\n\nName: java.lang:type=Memory\r\nVerbose: false\r\n";
            answers["/manager/jmxproxy?get=java.lang:type=Memory&att=HeapMemoryUsage&key=used"] = "OK - Attribute get 'java.lang:type=Memory' - HeapMemoryUsage - key 'used' = 23297840\n";

            // "jvm.Memory.HeapMemoryUsage.used" becomes java.lang:type=Memory, att
            // HeapMemoryUsage, key used. Any prefix other than jvm throws.
            Assert.Equal(23297840f, Collect(new JMXPlugin(), "jmx", "jvm.Memory.HeapMemoryUsage.used", null));
            Assert.Throws<ArgumentOutOfRangeException>(() => Collect(new JMXPlugin(), "jmx", "heap.Memory.HeapMemoryUsage.used", null));
        }

        [Fact]
        public void MissingAttributeGivesNull()
        {
            answers["/manager/jmxproxy?qry=java.lang:type=Threading,*"] = "OK - Number of results: 1\n\nName: java.lang:type=Threading\r\nThreadCount: 34\r\n";
            // jmxproxy reports failures in the body with an "Error -" prefix, and the plugin turns
            // that into null.
            answers["/manager/jmxproxy?get=java.lang:type=Threading&att=Nope"] = "Error - javax.management.AttributeNotFoundException: No such attribute: Nope\njavax.management.AttributeNotFoundException: No such attribute: Nope\n";

            Assert.Null(Collect(new JMXPlugin(), "jmx", "jvm.Threading.Nope", null));
        }

        [Fact]
        public void WrongPasswordGivesNull()
        {
            answers["/manager/status?XML=true"] = Status;
            // The listener still expects manager-pass, so this request gets 401.
            Configure("wrong");

            Assert.Null(Collect(new TomcatPlugin(), "tomcat", "memory.free", null));
        }
    }
}

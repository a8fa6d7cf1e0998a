/*
 * Measures local clock drift against an NTP server. GetNTPTime sends one 48-byte UDP client
 * request and decodes the server's transmit timestamp from the reply. CollectMetric subtracts that
 * time from the local UTC clock. Host, port and timeout come from the config section returned by
 * GetConfig, with defaults when keys are absent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class NTPPlugin : IPlugin
    {
        private const string NTPDiff = "ntp.diff";
        private static readonly ILog Log = LogManager.GetLogger("MetricLogger");

        private DateTime GetNTPTime(PluginResource pluginResource)
        {
            //get the relevant Config
            var ntpConfig = GetConfig(pluginResource);
            // Defaults are port 123 and a 10000 ms timeout. A "timeout" value that is not an
            // integer is ignored, but a non-numeric "ntp_port" throws from int.Parse.
            var host = !ntpConfig.ContainsKey("ntp_host") ? "pool.ntp.org" : ntpConfig["ntp_host"];
            var port = int.Parse(!ntpConfig.ContainsKey("ntp_port") ? "123" : ntpConfig["ntp_port"]);
            var timeout = 10000;
            int configTimeout;
            if (ntpConfig.ContainsKey("timeout") && int.TryParse(ntpConfig["timeout"], out configTimeout))
            {
                timeout = configTimeout;
            }

            // NTP client request header has to be 48 bytes long
            // The first configuration byte sets the client flag which indicates the server is being queried by a client
            // Remaining bytes in the request can be left as 0s
            var ntpData = new byte[48];
            ntpData[0] = 0x1B;

            //query the specifid ntp host using udp protocol
            var endpoint = new IPEndPoint(Dns.GetHostEntry(host).AddressList[0], port);
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SendTimeout = socket.ReceiveTimeout = timeout;
                socket.Connect(endpoint);
                socket.Send(ntpData);
                // The reply overwrites the request buffer in place.
                socket.Receive(ntpData);
            }

            // Bytes 40 to 47 are the transmit timestamp: big-endian whole seconds since 1900, then
            // a fraction of 2^32. A fraction of 0x80000000 adds 500 ms.
            ulong intPart = (ulong)ntpData[40] << 24 | (ulong)ntpData[41] << 16 | (ulong)ntpData[42] << 8 | (ulong)ntpData[43];
            ulong fractPart = (ulong)ntpData[44] << 24 | (ulong)ntpData[45] << 16 | (ulong)ntpData[46] << 8 | (ulong)ntpData[47];
            var milliseconds = (intPart * 1000) + (fractPart * 1000) / 0x100000000L;
            var ntpTime = new DateTime(1900, 1, 1).AddMilliseconds((long)milliseconds);

            return ntpTime;
        }

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            Log.Debug("Performing 'NTP Plugin' Discovery");
            var results = new Dictionary<string, object>();
            return results;
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            // The config section is named by ConfigTextKey when it is set, otherwise by
            // CategoryTextKey. A missing section gives an empty dictionary, so the defaults apply.
            var key = !string.IsNullOrWhiteSpace(pluginResource.ConfigTextKey) ? pluginResource.ConfigTextKey : pluginResource.CategoryTextKey;
            return AgentContext.Current.Config.Value(key, (Dictionary<string, string>)null) ?? new Dictionary<string, string>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            try
            {
                switch (pluginResource.ResourceTextKey)
                {
                    case NTPDiff:
                        // A positive result means the local clock is ahead of the server. The cast
                        // to int truncates to whole seconds.
                        var diff = DateTime.UtcNow - GetNTPTime(pluginResource);
                        return (int)diff.TotalSeconds;
                }
            }
            catch (Exception ex)
            {
                Log.Error("NTP Plugin error: " + ex.Message);
                return null;
            }
            // An unknown key falls out of the switch, and this throw sits outside the try, so it
            // is not turned into null.
            throw new ArgumentOutOfRangeException(string.Format("NTP resource '{0}' unknown", pluginResource.ResourceTextKey));
        }
    }
}

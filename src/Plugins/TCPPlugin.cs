/*
 * Checks whether a host and port, taken from a schedule's option text, accept a TCP connection,
 * and reports either an up/down status or the connection time. Discover marks the two resource
 * keys it handles as needing that option. CollectMetric parses the option, opens and closes one
 * connection, and maps the outcome onto the requested key.
 */
using System;
using System.Collections.Generic;
using log4net;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Aggregator.Agent.Plugins
{
    public class TCPPlugin : IPlugin
    {
        //only need one logger, can use one across all plugins
        static readonly ILog Log = log4net.LogManager.GetLogger("MetricLogger");

        const string TCPStatus = "tcp_status";
        const string TCPLatency = "tcp_latency";

        /// <summary>
        /// Returns no discovered values; its only effect is marking the resource.
        /// </summary>
        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            Log.Debug("Peforming 'TCP Plugin' Discovery");

            if (pluginResource.ResourceTextKey == TCPStatus || pluginResource.ResourceTextKey == TCPLatency)
                pluginResource.RequiresOptionTextField = true;

            return new Dictionary<string, object>();

        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return new Dictionary<string, string>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            String options = schedule.Option;
            if (String.IsNullOrEmpty(options))
            {
                throw new ArgumentNullException("IP address and port cannot be empty");
            }
            
            
            Log.DebugFormat("Collecting TCP Plugin with option {0}", options);
            
            String ipToCheck = "";
            int port = 0;
            
            try
            {
                string [] ipPortCombo = options.Split(':');
                
                ipToCheck = ipPortCombo[0];
                port = int.Parse(ipPortCombo[1]);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("TcpPlugin CollectMetric caught an exception: {0}", ex.Message);
                // A missing or non-numeric port, such as server or server:abc, ends up here and is
                // rethrown as a general exception that carries the option text.
                throw new Exception(string.Format("Invalid TCP port specification: {0}", options));
            }
            
            bool status = false;
            // Timing starts before the connect, so the time of a failed attempt is also measured,
            // though it is never returned.
            DateTime start = DateTime.Now;
            
            try
            {
                using (TcpClient tcpClient = new TcpClient()) {
                tcpClient.Connect(ipToCheck,port);
                Log.DebugFormat("TcpPlugin CollectMetric socket connected to {0}:{1}", ipToCheck, port);
                status = true;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("TcpPlugin caught an exception connecting to {0} on port {1} - message: {2}", ipToCheck, port, ex.Message);
                status = false;
            } 
            
            TimeSpan elapsed = DateTime.Now - start;
            
            float latency = (float)elapsed.TotalMilliseconds;

            // tcp_status gives 1 or 0. tcp_latency gives the connection time in milliseconds, such
            // as 12.4 for a 12.4 ms connect, or -1 when the connect failed. Any other key yields
            // -1.
            switch (pluginResource.ResourceTextKey)
            {
                case TCPStatus:
                    return status ? 1 : 0;
                case TCPLatency:
                    return status ? latency : -1;
            }
            
            return -1;
        }
    }
}

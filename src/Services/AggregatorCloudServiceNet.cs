/*
 * Wraps the aggregator's REST endpoints for the agent and turns JSON responses into config,
 * schedule, sync and update-info objects. One BasicAggregatorService, built in the constructor
 * from the context's URLs, certificate setting and secure hosts, carries every request. Each
 * request is built with this instance, which implements IErrorMessageSink, so errors sent to it
 * are logged here. Config, schedule and sync calls return null on a failed response or an
 * unparseable body, while the update-info calls return empty lists. The framework version read at
 * construction decides whether agent update info is requested at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Services;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.Services;

namespace Aggregator.Agent.Services
{
    /* Talk to the Aggregator API via RESTful JSON
     */
    public class AggregatorCloudServiceNet : ICloudService, IErrorMessageSink
    {
        /// <summary>
        /// Per-instance logger, also handed to the plugin resource helper built in the constructor.
        /// </summary>
        private readonly ILog Log;
        /// <summary>
        /// Stays null when the framework version could not be read, in which case
        /// GetAgentUpdateInfo sends no request.
        /// </summary>
        private readonly string frameworkVersion;
        private readonly BasicAggregatorService aggregator;
        private readonly PluginResourceHelper helper;

        public AggregatorCloudServiceNet()
        {
            Log = LogManager.GetLogger(typeof(AggregatorCloudServiceNet));
            helper = new PluginResourceHelper(Log);
            // The configured aggregator URLs pass through Randomize before being handed to the
            // service.
            BasicAggregatorConfig aggregatorConfig = new BasicAggregatorConfig
            {
                AggregatorUrls = AgentContext.Current.AggregatorUrls.Randomize(),
                ValidateCerts = AgentContext.Current.ValidateAggregatorCertificate,
                SecureHosts = AgentContext.Current.SecureHosts
            };
            aggregator = new BasicAggregatorService(aggregatorConfig);
            string version = GetFrameworkVersion();
            if (!string.IsNullOrEmpty(version)) { frameworkVersion = version; }
        }

        public BaseConfigResponse GetBaseConfig(string serverKey)
        {
            // There is no try around this call, so exceptions from Get reach the caller.
            AggregatorResponse response = aggregator.Get(new AggregatorRequest(this)
            {
                Endpoint = "windows_base_config",
                ServerKey = serverKey,
                Timeout = AgentContext.Current.AggregatorTimeout
            });
            // A failed response and a body that does not parse as a JSON object both yield null.
            if (!response.Ok) { return null; }
            JObject payLoad = DeserializeResponse(response);
            if (null == payLoad) { return null; }
            // Setting values are read as strings, and Settings is null when the key is absent.
            // Resources are parsed by the helper.
            BaseConfigResponse result = new BaseConfigResponse
            {
                Settings = payLoad["settings"] != null ? ((IDictionary<string, JToken>)payLoad["settings"]).ToDictionary(
                    c => c.Key, c => c.Value.Value<string>()
                ) : null,
                PluginResources = helper.ParsePluginResourcesFromJson(payLoad["resources"])
            };
            Log.InfoFormat("Received {0} base config resources from cloud", result.PluginResources.Count);
            // The indented payload is only formatted when debug logging is on.
            if (Log.IsDebugEnabled) { Log.DebugFormat("Retrieved base config from cloud:\n{0}", payLoad.ToString(Formatting.Indented)); }
            return result;
        }

        public SchedulesResponse GetSchedules(string serverKey)
        {
            AggregatorResponse response = aggregator.Get(new AggregatorRequest(this)
            {
                Endpoint = "schedules",
                ServerKey = serverKey,
                Timeout = AgentContext.Current.AggregatorTimeout
            });
            if (!response.Ok) { return null; }
            JObject payLoad = DeserializeResponse(response);
            if (null == payLoad) { return null; }
            // Plugin schedules may come back null, which the count below allows for. Missing icmp
            // or monitor keys become empty lists.
            List<PluginResourceSchedule> pluginResourceSchedules = helper.ParsePluginResourceSchedulesFromJson(payLoad["schedules"]);
            JToken icmpPayLoad = payLoad["icmp_server_resources"];
            List<IcmpNetworkCheckSchedule> icmpResourceSchedules = icmpPayLoad != null ? icmpPayLoad.ToObject<List<IcmpNetworkCheckSchedule>>() : new List<IcmpNetworkCheckSchedule>();
            JToken monitorPayLoad = payLoad["monitor_schedules"];
            List<MonitorSchedule> monitorSchedules = monitorPayLoad != null ? monitorPayLoad.ToObject<List<MonitorSchedule>>() : new List<MonitorSchedule>();
            Log.InfoFormat("Received {0} plugin, {1} icmp, {2} monitor schedules from cloud",
                pluginResourceSchedules == null ? 0 : pluginResourceSchedules.Count,
                icmpResourceSchedules.Count, monitorSchedules.Count);
            if (Log.IsDebugEnabled) { Log.DebugFormat("Retrieved schedules from cloud:\n{0}", payLoad.ToString(Formatting.Indented)); }
            return new SchedulesResponse(pluginResourceSchedules, icmpResourceSchedules, monitorSchedules);
        }

        public SyncResponse Sync(string serverKey, SyncRequest payLoad)
        {
            if (Log.IsDebugEnabled)
            {
                // The outgoing payload is serialized for logging only when debug logging is
                // enabled, although the line is written at info level.
                Log.InfoFormat("Syncing payload with cloud service:{0}{1}", Environment.NewLine, JsonConvert.SerializeObject(payLoad, Formatting.None));
            }
            AggregatorRequest request = new AggregatorRequest(this)
            {
                Endpoint = "sync",
                ServerKey = serverKey,
                Timeout = AgentContext.Current.AggregatorTimeout
            };
            AggregatorResponse response = aggregator.Post(request, JsonConvert.SerializeObject(payLoad));
            if (!response.Ok) { return null; }
            JObject responseBody = DeserializeResponse(response);
            if (null == responseBody) { return null; }
            if (Log.IsDebugEnabled) { Log.DebugFormat("Received sync response from cloud:{0}{1}", Environment.NewLine, responseBody.ToString(Formatting.Indented)); }
            SyncResponse result = new SyncResponse();
            // A JSON array under "schedules" always gives a non-null list, empty if the array held
            // nothing. A missing key or any other token type gives null, so the result keeps an
            // absent key apart from an empty array.
            if ((null != responseBody["schedules"]) && (responseBody["schedules"] is JArray))
            {
                List<PluginResourceSchedule> schedules = helper.ParsePluginResourceSchedulesFromJson(responseBody["schedules"]);
                result.PluginResourcesSchedules = schedules.Any() ? schedules : new List<PluginResourceSchedule>();
            }
            else { result.PluginResourcesSchedules = null; }
            // Countermeasures follow the same null-versus-empty rule as schedules.
            if ((null != responseBody["countermeasures"]) && responseBody["countermeasures"] is JArray)
            {
                List<CounterMeasuresSchedule> cmSchedules = helper.ParseCounterMeasuresSchedulesFromJson(responseBody["countermeasures"]);
                result.CounterMeasuresSchedules = cmSchedules.Any() ? cmSchedules : new List<CounterMeasuresSchedule>();
            }
            else { result.CounterMeasuresSchedules = null; }
            // Commands, monitor changes, traceroutes and icmp updates are set only when present
            // and non-empty; otherwise they keep SyncResponse's defaults. Command values are
            // converted to strings keyed by name.
            JToken commands = responseBody["commands"];
            if ((null != commands) && commands.Any())
            {
                result.AdminCommands = ((IDictionary<string, JToken>)commands).ToDictionary(
                    c => c.Key, c => c.Value.Value<string>()
                );
            }
            JToken monitorPayLoad = responseBody["monitor_schedules"];
            if ((null != monitorPayLoad) && monitorPayLoad.Any())
            {
                result.MonitorScheduleChanges = monitorPayLoad.ToObject<MonitorScheduleChanges>();
            }
            JToken tracePayLoad = responseBody["traceroutes"];
            if ((null != tracePayLoad) && tracePayLoad.Any())
            {
                result.Traceroutes = tracePayLoad.ToObject<List<TracerouteSchedule>>();
            }
            JToken icmpPayLoad = responseBody["icmp_server_resources"];
            if ((null != icmpPayLoad) && icmpPayLoad.Any())
            {
                result.IcmpNetworkUpdates = icmpPayLoad.ToObject<IcmpNetworkScheduleUpdate>();
            }
            // Null lists are counted as zero.
            Log.InfoFormat("Received {0} plugin resource schedules {1} countermeasures schedules {2} admin commands from cloud",
                result.PluginResourcesSchedules == null ? 0 : result.PluginResourcesSchedules.Count,
                result.CounterMeasuresSchedules == null ? 0 : result.CounterMeasuresSchedules.Count,
                result.AdminCommands == null ? 0 : result.AdminCommands.Count);
            return result;
        }

        public bool UploadLogs(string logsZipName)
        {
            // Uses the context's server key instead of a parameter, and reports only whether the
            // upload response was Ok.
            AggregatorRequest request = new AggregatorRequest(this)
            {
                Endpoint = "agent_logs",
                ServerKey = AgentContext.Current.ServerKey,
                Timeout = AgentContext.Current.AggregatorTimeout
            };
            AggregatorResponse response = aggregator.UploadFile(request, logsZipName);
            if (response.Ok) { Log.DebugFormat("UploadLogs response: {0}", response.Content); }
            return response.Ok;
        }

        /* Returns the available update info for windows
        */
        public List<ComponentUpdateInfo> GetAgentUpdateInfo(string serverKey)
        {
            // For example, with frameworkVersion "4.5" the endpoint becomes
            // "agent_update_info/windows/4.5".
            return string.IsNullOrEmpty(frameworkVersion) ? new List<ComponentUpdateInfo>() :
                GetComponentInfo(string.Format("agent_update_info/windows/{0}", frameworkVersion));
        }

        public List<ComponentUpdateInfo> GetCheckerInfo()
        {
            return GetComponentInfo("dem_checker_info/windows");
        }

        public bool Countermeasures(string serverKey, Dictionary<string, object> cmResult)
        {
            AggregatorRequest request = new AggregatorRequest(this)
            {
                Endpoint = "countermeasure",
                ServerKey = serverKey,
                Timeout = AgentContext.Current.AggregatorTimeout,
            };
            // Serialization and transport exceptions are logged and reported as false instead of
            // being thrown.
            try { return aggregator.Post(request, JsonConvert.SerializeObject(cmResult)).Ok; }
            catch (Exception e) { Log.ErrorFormat("Countermeasures caught an exception: {0}", e.Message); }
            return false;
        }

        #region Implementation of IErrorMessageSink

        /// <summary>
        /// Both overloads log at error level, serving as the sink passed into every request.
        /// </summary>
        public void Send(string msg) { Log.Error(msg); }

        public void Send(string format, params object[] args) { Log.ErrorFormat(format, args); }

        #endregion

        #region Supporting Methods

        private List<ComponentUpdateInfo> GetComponentInfo(string endpoint)
        {
            // Shared by both update-info calls. A failed response or a parse exception gives an
            // empty list instead of an exception.
            AggregatorRequest request = new AggregatorRequest(this)
            {
                Endpoint = endpoint,
                ServerKey = AgentContext.Current.ServerKey,
                Timeout = AgentContext.Current.AggregatorTimeout,
            };
            AggregatorResponse response = aggregator.Get(request);
            if (!response.Ok) { return new List<ComponentUpdateInfo>(); }
            try
            {
                return JsonConvert.DeserializeObject<List<ComponentUpdateInfo>>(response.Content);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Failed to parse response {0}: {1}", response.Content, e.Message);
            }
            return new List<ComponentUpdateInfo>();
        }

        private JObject DeserializeResponse(AggregatorResponse response)
        {
            // On a parse exception the raw content is logged and null is returned, and every
            // caller checks for that null.
            try { return JsonConvert.DeserializeObject<JObject>(response.Content); }
            catch (Exception e)
            {
                Log.ErrorFormat("Can't deserialize response {0}: {1}", response.Content.PrettyNull(), e.Message);
            }
            return null;
        }

        private void SaveResponse(string endpoint, JObject response)
        {
            if (null == response) { return; }
            // Writes to the current working directory. The timestamp has one-second resolution, so
            // two saves of one endpoint within a second share a name and the later one overwrites.
            // Write errors are ignored.
            string fileName = string.Format("{0}-{1}.json", endpoint, DateTime.Now.ToString("yyyyMMddHHmmss"));
            try { File.WriteAllText(fileName, response.ToString(Formatting.Indented)); }
            catch { }
        }

        /// <summary>
        /// Returns "4.5" when no TargetFramework attribute exists or its name lacks "Version=", and
        /// null on any exception.
        /// </summary>
        private string GetFrameworkVersion()
        {
            try
            {
                TargetFrameworkAttribute attr = Assembly.GetEntryAssembly()
                    .GetCustomAttributes<TargetFrameworkAttribute>().FirstOrDefault();
                if (null == attr) { return "4.5"; }
            
                string leader = "Version=";
                int position = attr.FrameworkName.IndexOf(leader);
                if (-1 == position) { return "4.5"; }
                // The extra 1 skips the character after "Version=". For example,
                // ".NETFramework,Version=v4.7.2" yields "4.7.2".
                int start = position + leader.Length + 1;
                return attr.FrameworkName.Substring(start, attr.FrameworkName.Length - start);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Failed to retrieve .NET runtime version: {0}", e.Message);
                return null;
            }
        }

        #endregion
    }

    /// <summary>
    /// Result of GetBaseConfig. Settings is null when the response carried no settings object.
    /// </summary>
    public class BaseConfigResponse
    {
        public IDictionary<string, string> Settings { get; set; }
        public List<PluginResource> PluginResources { get; set; }
    }
}

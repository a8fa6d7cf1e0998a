/*
 * Talks to the aggregator cloud over REST for one agent. It fetches base configuration, schedules,
 * and component update info, posts sync payloads, countermeasure results and zipped logs, and
 * turns the JSON replies into the agent's response objects. Every call goes through the shared
 * RestClientHelper with an AggregatorAuthenticator. A null reply from the helper is treated as
 * failure and mapped to null, false or an empty list, depending on the method. Plugin resource,
 * schedule and countermeasure JSON goes to PluginResourceHelper, while other sections are bound
 * with JToken.ToObject. The update endpoint is fixed once in the constructor from the entry
 * assembly's target framework.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Util;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Aggregator.Agent.Services
{
    public class AggregatorCloudService : ICloudService
    {
        private readonly ILog Log;
        private readonly RestClientHelper RestHelper;
        /// <summary>
        /// Stays null when no framework version could be read, and GetAgentUpdateInfo then skips
        /// the network call.
        /// </summary>
        private readonly string updateEndpoint;
        private readonly PluginResourceHelper helper;

        public AggregatorCloudService()
        {
            Log = LogManager.GetLogger(typeof(AggregatorCloudService));
            helper = new PluginResourceHelper(Log);
            RestHelper = new RestClientHelper();
            // A version of "4.7.2" gives the endpoint agent_update_info/windows/4.7.2, while null
            // or empty leaves updateEndpoint unset.
            var dotNetVersion = GetFrameworkVersion();
            if (!string.IsNullOrEmpty(dotNetVersion))
            {
                updateEndpoint = string.Format("agent_update_info/windows/{0}", dotNetVersion);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Want to return empty response")]
        public BaseConfigResponse GetBaseConfig(string serverKey)
        {
            // A null result from the helper means no usable reply, and the caller gets null rather
            // than a partly filled config.
            var result = RestHelper.Get<JObject>("windows_base_config", new AggregatorAuthenticator(serverKey));
            if (result == null)
            {
                return null;
            }
            // Each settings value is converted to a string, so nested JSON under a key becomes its
            // string form, and a missing settings key gives null Settings rather than an empty
            // dictionary.
            var config = new BaseConfigResponse
            {
                Settings = result["settings"] == null ? null : ((IDictionary<string, JToken>)result["settings"]).ToDictionary(c => c.Key, c => c.Value.Value<string>()),
                PluginResources = helper.ParsePluginResourcesFromJson(result["resources"])
            };
            Log.InfoFormat("Received {0} base config resources from cloud", config.PluginResources.Count);

            if (Log.IsDebugEnabled)
            {
                // The indented dump is built only when debug logging is on, so the serialization
                // cost is skipped otherwise.
                Log.DebugFormat("Retrieved base config from cloud:\n{0}", result.ToString(Formatting.Indented));
            }
            return config;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Want to return empty response")]
        public SchedulesResponse GetSchedules(string serverKey)
        {
            var result = RestHelper.Get<JObject>("schedules", new AggregatorAuthenticator(serverKey));
            if (result == null)
            {
                return null;
            }

            // Missing icmp or monitor sections become empty lists, but plugin schedules keep
            // whatever the helper returns, which is why the log line below checks them for null.
            var schedules = helper.ParsePluginResourceSchedulesFromJson(result["schedules"]);
            var icmp_resources = result["icmp_server_resources"];
            var icmp_schedules = icmp_resources != null ? icmp_resources.ToObject<List<IcmpNetworkCheckSchedule>>() : new List<IcmpNetworkCheckSchedule>();
            var monitor_schedules = result["monitor_schedules"];
            var monitor_schedules_result = monitor_schedules != null ? monitor_schedules.ToObject<List<MonitorSchedule>>() : new List<MonitorSchedule>();

            Log.InfoFormat("Received {0} plugin, {1} icmp, {2} monitor schedules from cloud", schedules == null ? 0 : schedules.Count, icmp_schedules.Count, monitor_schedules_result.Count);
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Retrieved schedules from cloud:\n{0}", result.ToString(Formatting.Indented));
            }
            // The three lists are passed in the same order they were parsed: plugin, icmp,
            // monitor.
            return new SchedulesResponse(schedules, icmp_schedules, monitor_schedules_result);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Want to return empty response")]
        public SyncResponse Sync(string serverKey, SyncRequest payLoad)
        {
            if (Log.IsDebugEnabled) {
                Log.InfoFormat("Syncing payload with cloud service:{0}{1}", Environment.NewLine, JsonConvert.SerializeObject(payLoad, Formatting.Indented));
            }

            // The whole SyncRequest is sent as the POST body, and a null reply ends the sync with
            // null so no partial response is acted on.
            var req = RestHelper.Post<JObject>("sync", new AggregatorAuthenticator(serverKey), r => r.AddBody(payLoad));
            if (req == null)
            {
                return null;
            }
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Received sync response from cloud:{0}{1}", Environment.NewLine, req.ToString(Formatting.Indented));
            }
            var result = new SyncResponse();
            // A schedules array, even an empty one, yields a list, while a missing or non-array
            // value yields null, so callers can tell "empty schedule set" from "no schedules in
            // reply".
            if (req["schedules"] != null && req["schedules"] is JArray)
            {
                var schedules = helper.ParsePluginResourceSchedulesFromJson(req["schedules"]);
                result.PluginResourcesSchedules = schedules.Any() ? schedules : new List<PluginResourceSchedule>();
            }
            else
            {
                result.PluginResourcesSchedules = null;
            }


            // Same rule as plugin schedules: an array gives a list, possibly empty, and anything
            // else gives null.
            if (req["countermeasures"] != null && req["countermeasures"] is JArray)
            {
                //  Parse the countermeasure schedule
                var schedules = helper.ParseCounterMeasuresSchedulesFromJson(req["countermeasures"]);
                result.CounterMeasuresSchedules = schedules.Any() ? schedules : new List<CounterMeasuresSchedule>();
            }
            else
            {
                result.CounterMeasuresSchedules = null;
            }

            // Commands are flattened to string values, and when the key is absent or empty
            // AdminCommands is left at its SyncResponse default.
            var commands = req["commands"];
            if (commands != null && commands.Any())
            {
                result.AdminCommands = ((IDictionary<string, JToken>)commands).ToDictionary(c => c.Key, c => c.Value.Value<string>());
            }

            var monitorScheduleChanges = req["monitor_schedules"];
            // Monitor changes, traceroutes and icmp updates are each bound only when present and
            // non-empty, otherwise the property keeps its default.
            if (monitorScheduleChanges != null && monitorScheduleChanges.Any())
            {
                result.MonitorScheduleChanges = monitorScheduleChanges.ToObject<MonitorScheduleChanges>();
            }

            var traceroutes = req["traceroutes"];
            if (traceroutes != null && traceroutes.Any())
            {
                result.Traceroutes = traceroutes.ToObject<List<TracerouteSchedule>>();
            }

            var icmpUpdates = req["icmp_server_resources"];
            if (icmpUpdates != null && icmpUpdates.Any())
            {
                result.IcmpNetworkUpdates = icmpUpdates.ToObject<IcmpNetworkScheduleUpdate>();
            }

            // Null collections are logged as zero counts so the message never dereferences a
            // missing list.
            Log.InfoFormat("Received {0} plugin resource schedules {1} countermeasures schedules {2} admin commands from cloud", result.PluginResourcesSchedules == null ? 0 : result.PluginResourcesSchedules.Count, result.CounterMeasuresSchedules == null ? 0 : result.CounterMeasuresSchedules.Count, result.AdminCommands == null ? 0 : result.AdminCommands.Count);

            return result;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Want to return false")]
        public bool UploadLogs(string logsZipName)
        {
            // Sent as multipart form data with the zip under the "file" field, using an
            // authenticator built without a server key, and success means only that some reply
            // came back.
            var result = RestHelper.Post<JObject>("agent_logs", new AggregatorAuthenticator(), request =>
            {
                request.AddFile("file", logsZipName);
                request.AlwaysMultipartFormData = true;
            });
            return result != null;
        }

        /// <summary>
        ///     Send a request to check if any new updates for this agent are needed.
        /// </summary>
        /// <param name="serverKey"></param>
        /// <returns></returns>
        public List<ComponentUpdateInfo> GetAgentUpdateInfo(string serverKey)
        {
            // Without a framework version there is no endpoint to query, so an empty list is
            // returned without contacting the cloud.
            if (string.IsNullOrEmpty(updateEndpoint))
            {
                return new List<ComponentUpdateInfo>();
            }
            Log.DebugFormat("Contacting aggregator with endpoint {0}", updateEndpoint);

            var restResponse = RestHelper.Get<JArray>(updateEndpoint, new AggregatorAuthenticator(serverKey));
            if (restResponse == null)
            {
                return new List<ComponentUpdateInfo>();
            }
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Received update response {0}", restResponse.ToString(Formatting.Indented));
            }
            return ParseComponentResponse(restResponse);
        }

        public List<ComponentUpdateInfo> GetCheckerInfo()
        {
            // Takes the server key from AgentContext.Current instead of a parameter, so the
            // context must be set up before this is called.
            var restResponse = RestHelper.Get<JArray>("dem_checker_info/windows", new AggregatorAuthenticator(AgentContext.Current.ServerKey));
            if (restResponse != null)
            {
                return ParseComponentResponse(restResponse);
            }
            return new List<ComponentUpdateInfo>();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Want to return false")]
        public bool Countermeasures(string serverKey, Dictionary<string, object> cmResult)
        {
            try
            {
                // A null reply and a thrown exception both come back as false, and the exception
                // is logged by message only.
                return RestHelper.Post<JObject>("countermeasure", new AggregatorAuthenticator(serverKey), r => r.AddBody(cmResult)) != null;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Countermeasures caught an exception: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns the JSON array into update info, and any binding failure is logged and gives an
        /// empty list, the same result as no reply.
        /// </summary>
        private List<ComponentUpdateInfo> ParseComponentResponse(JArray response)
        {
            try
            {
                return response.ToObject<List<ComponentUpdateInfo>>();
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Unable to parse component update info: {0}", ex.Message);
                return new List<ComponentUpdateInfo>();
                
            }
        }

        private void SaveResponse(string endpoint, JObject response)
        {
            if (response == null)
            {
                return;
            }
            // The name is the endpoint plus a local timestamp to the second, e.g. "sync" becomes
            // sync-yyyyMMddHHmmss.json. It is a relative path, so it resolves against the current
            // directory, and two saves of one endpoint within the same second overwrite each
            // other.
            var fileName = string.Format("{0}-{1}.json", endpoint, DateTime.Now.ToString("yyyyMMddHHmmss"));
            try
            {
                File.WriteAllText(fileName, response.ToString(Formatting.Indented));
            }
            catch { }
        }

        /// <summary>
        /// Derives the version part of the update endpoint from the entry assembly's
        /// TargetFrameworkAttribute, with "4.5" when the attribute or its Version= marker is
        /// missing.
        /// </summary>
        private string GetFrameworkVersion()
        {
            try
            {
                // Get the TargetFramework attribute name.
                var att = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(TargetFrameworkAttribute), false).FirstOrDefault() as TargetFrameworkAttribute;
                // The first matching attribute is used, and inherited attributes are not searched.
                if (att == null)
                {
                    // Pre .NET 4.0 Assemblies are not marked by the attribute.
                    return "4.5";
                }
                // The attribute name is in the format: '.NETFramework,Version=v3.5', we're looking for just the '3.5'.
                const string versionString = "Version=";
                var versionIndex = att.FrameworkName.IndexOf(versionString);
                if (-1 == versionIndex)
                {
                    return "4.5";
                }
                // The extra 1 skips the 'v', so ".NETFramework,Version=v4.7.2" starts just past
                // "Version=v" and yields "4.7.2".
                var startIndex = versionIndex + versionString.Length + 1;
                return att.FrameworkName.Substring(startIndex, (att.FrameworkName.Length - startIndex));
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Failed to retrieve .NET runtime version: {0}", ex.Message);
                // Null here leaves updateEndpoint unset in the constructor rather than failing
                // construction.
                return null;
            }
        }
    }
}

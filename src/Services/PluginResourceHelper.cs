/*
 * Converts JSON arrays from the server into lists of plugin resources, plugin resource schedules
 * and countermeasure schedules. A resource schedule expands into one entry per alert threshold, or
 * into a single entry without alert data when it has no thresholds. Every resource schedule entry
 * then passes through NormalizePluginResourceScheduleData, which cleans up its option string. That
 * step can look up the resource through the current agent context and writes a debug line through
 * the logger supplied at construction.
 */
using Aggregator.Agent.Core;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aggregator.Agent.Services
{
    internal sealed class PluginResourceHelper
    {
        /// <summary>
        /// Used only for the debug message written when a share or paging-file option is rewritten.
        /// </summary>
        private readonly ILog Log;

        internal List<PluginResource> ParsePluginResourcesFromJson(JToken resourcesJson)
        {
            // Each element yields one resource; a missing key leaves that property null.
            return resourcesJson.Select(r => new PluginResource()
            {
                PluginName = r.Value<string>("plugin"),
                Category = r.Value<string>("category"),
                CategoryTextKey = r.Value<string>("categoryTextKey"),
                Label = r.Value<string>("label"),
                ResourceTextKey = r.Value<string>("textKey"),
                Unit = r.Value<string>("unit")
            }).ToList();
        }

        internal List<PluginResourceSchedule> ParsePluginResourceSchedulesFromJson(JToken schedulesJson)
        {
            return schedulesJson
                .SelectMany(scheduleJson =>
                {
                    var optionValue = scheduleJson.Value<Object>("option");
                    // An object option is serialized as compact JSON so it stays one line; any
                    // other value uses its plain string form.
                    var option = (optionValue as JObject) != null ? (optionValue as JObject).ToString(Formatting.None) : optionValue.ToString();
                    if (scheduleJson["thresholds"] != null && scheduleJson["thresholds"].Any())
                    {
                        // Each threshold gets its own schedule sharing the parent's id, frequency
                        // and option. The name joins the two text keys with a dot, so
                        // plugin_textkey "p" and resource_textkey "r" give "p.r".
                        return scheduleJson["thresholds"].Select(thresholdJson => NormalizePluginResourceScheduleData(new PluginResourceSchedule(scheduleJson.Value<Int32>("id"), String.Format("{0}.{1}", scheduleJson.Value<string>("plugin_textkey"), scheduleJson.Value<string>("resource_textkey")))
                        {
                            Frequency = scheduleJson.Value<Int32>("frequency"),
                            Option = option,
                            IsCustom = scheduleJson.Value<bool>("is_custom"),
                            AlertThresholdId = thresholdJson.Value<Int32>("id"),
                            AlertDuration = thresholdJson.Value<Int32>("delay"),
                            AlertOperator = thresholdJson.Value<string>("operator"),
                            AlertValue = thresholdJson.Value<float>("value")
                        }));
                    }
                    else
                    {
                        // Without thresholds, one schedule is produced and its alert fields keep
                        // their default values.
                        return new[] { NormalizePluginResourceScheduleData(new PluginResourceSchedule(scheduleJson.Value<Int32>("id"), String.Format("{0}.{1}", scheduleJson.Value<string>("plugin_textkey"), scheduleJson.Value<string>("resource_textkey")))
                        {
                            Frequency = scheduleJson.Value<Int32>("frequency"),
                            IsCustom = scheduleJson.Value<bool>("is_custom"),
                            Option = option
                        })};
                    }
                })
                .Where(s => s != null)
                .ToList();
        }

        internal List<CounterMeasuresSchedule> ParseCounterMeasuresSchedulesFromJson(JToken schedulesJson)
        {
            var response = new List<CounterMeasuresSchedule>();
            // Entries for which CounterMeasuresSchedule.Parse returns null are dropped.
            foreach (var scheduleJson in schedulesJson)
            {
                var schedule = CounterMeasuresSchedule.Parse(scheduleJson);
                if(schedule != null)
                {
                    response.Add(schedule);
                }
            }
            return response;
        }

        internal PluginResourceHelper(ILog log)
        {
            Log = log;
        }

        private Dictionary<string, string> GetOptionsSchema(JToken token)
        {
            var options = new Dictionary<string, string>();
            // Only direct property children are read; a later property with the same name
            // overwrites the earlier one.
            foreach (var item in token.Children())
            {
                var prop = item as JProperty;
                if(prop != null)
                {
                    options[prop.Name] = prop.Value.Value<string>();
                }
            }
            return options;
        }

        /// <summary>
        /// Check and fix resource schedule data.
        /// </summary>
        private PluginResourceSchedule NormalizePluginResourceScheduleData(PluginResourceSchedule schedule)
        {
            // Null or empty options are returned unchanged.
            if (!string.IsNullOrEmpty(schedule.Option))
            {
                // Kept so the debug log can show the value before and after rewriting.
                var originalOption = schedule.Option;

                if (schedule.Option == "null")
                {
                    // The literal text "null" becomes a real null option.
                    schedule.Option = null;
                }
                else if(schedule.Option.Contains("{"))
                {
                    // Unpack:
                    // {"{\n \"option: ...,\n \"option2\": ...,\n \"option3\": ...}
                    schedule.Option = schedule.Option.Replace("\n", "").Replace("\r", "");
                }
                else
                {
                    // For all other resource schedules, remove quotes:
                    // "option-value" or \\option-value-with-backslashes\\
                    schedule.Option = schedule.Option.Replace("\"", "");
                    // Backslash handling applies only when the option, after quotes are removed,
                    // starts with two backslashes.
                    if (schedule.Option.StartsWith("\\\\"))
                    {
                        // The resource definition is needed to see which kind of resource the
                        // schedule belongs to; if none is found, the option keeps its doubled
                        // backslashes.
                        var res = Aggregator.Agent.Context.AgentContext.Current.GetPluginResource(schedule);
                        if (res != null)
                        {
                            var textKeys = res.TextKey.Split('.');
                            // Text keys without a dot have no second segment and are left alone.
                            if (textKeys.Length > 1)
                            {
                                if ("paging_file" == textKeys[1] || "smb_server_shares" == textKeys[1])
                                {
                                    // Every pair of backslashes collapses to one, so \\srv\\dir
                                    // becomes \srv\dir.
                                    schedule.Option = schedule.Option.Replace("\\\\", "\\");
                                    Log.DebugFormat("Normalize: option {0} -> {1} (textkey {2})", originalOption, schedule.Option, res.TextKey);
                                }
                            }
                        }
                    }
                }
            }
            return schedule;
        }
    }
}

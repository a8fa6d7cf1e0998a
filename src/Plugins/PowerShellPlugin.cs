/*
 * Collects custom metrics from the *.ps1 scripts in the directory
 * AgentContext.CMPowerShellPluginsDirectoryPath names. Discovery runs each script with the
 * argument "register" and parses its CSV output into RegisterHelper records, which it offers as
 * options. Collection runs each script with "report", parses ReportHelper records and returns the
 * value from the first script whose output contains the requested text key. Scripts run one after
 * another, in-process, through System.Management.Automation, and a failing script is logged and
 * skipped rather than ending the pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.CustomMetricHelpers;
using FileHelpers;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class PowerShellPlugin : IPlugin
    {
        private const string RegisterMode = "register";
        private const string ReportMode = "report";
        private static readonly ILog DiscoveryLog = LogManager.GetLogger("DiscoveryLogger");
        private static readonly ILog MetricLog = LogManager.GetLogger("MetricLogger");

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            DiscoveryLog.Debug("Performing 'PowerShell Plugin' Discovery");
            var registered = new List<RegisterHelper>();
            foreach (var script in Scripts())
            {
                try
                {
                    // Records from all scripts are concatenated; a script whose run or parse
                    // throws adds none.
                    registered.AddRange(Parse<RegisterHelper>(RunScript(script, RegisterMode)));
                }
                catch (Exception ex)
                {
                    DiscoveryLog.ErrorFormat("PowerShell Plugin could not register {0}: {1}", script, ex.Message);
                }
            }
            DiscoveryLog.DebugFormat("PowerShell Plugin registered: {0}", string.Join(",", registered.Select(each => each.Textkey)));
            return new Dictionary<string, object> { { "options", registered.ToArray() } };
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return new Dictionary<string, string>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            // Every collection runs the scripts again, in the order Directory.GetFiles returns,
            // until one reports the key; the remaining scripts are then not run.
            foreach (var script in Scripts())
            {
                try
                {
                    var value = ReadValue(RunScript(script, ReportMode), pluginResource.ResourceTextKey);
                    if (value.HasValue)
                    {
                        return value;
                    }
                }
                catch (Exception ex)
                {
                    MetricLog.ErrorFormat("PowerShell Plugin could not report {0} from {1}: {2}", pluginResource.ResourceTextKey, script, ex.Message);
                }
            }
            // Reached when no script reported the key or every attempt threw.
            MetricLog.WarnFormat("PowerShell Plugin: no plugin reported {0}", pluginResource.ResourceTextKey);
            return null;
        }

        internal static float? ReadValue(string csv, string textkey)
        {
            // LastOrDefault makes the last row for the key win when a script reports it more than
            // once; the text key match is case-sensitive.
            var report = Parse<ReportHelper>(csv).LastOrDefault(each => each.Textkey == textkey);
            if (report == null)
            {
                return null;
            }
            MetricLog.DebugFormat("PowerShell Plugin: {0} = {1} at {2}", textkey, report.Value, report.Timestamp);
            // Invariant culture, so "1.5" parses the same under any machine locale; a non-numeric
            // value throws, which CollectMetric logs before trying the next script.
            return float.Parse(report.Value, CultureInfo.InvariantCulture);
        }

        internal static T[] Parse<T>(string csv) where T : class
        {
            // FileHelpers maps each CSV line onto the record layout declared by T.
            return new FileHelperEngine<T>().ReadString(csv);
        }

        private static IEnumerable<string> Scripts()
        {
            var directory = AgentContext.CMPowerShellPluginsDirectoryPath;
            // A missing directory yields no scripts, so discovery returns an empty option list and
            // collection returns null.
            return Directory.Exists(directory) ? Directory.GetFiles(directory, "*.ps1") : new string[0];
        }

        private static string RunScript(string script, string mode)
        {
            using (var powershell = PowerShell.Create())
            {
                // The mode is passed as the script's first positional argument.
                powershell.AddScript(File.ReadAllText(script)).AddArgument(mode);
                // Output objects are joined one per line into the CSV text the parsers read;
                // error-stream records are not included.
                return string.Join(Environment.NewLine, powershell.Invoke().Select(each => each.ToString()));
            }
        }
    }
}

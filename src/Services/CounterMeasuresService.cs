/*
 * Runs countermeasure scripts in the background and reports each outcome. Run queues one
 * thread-pool work item per schedule. Execute finds the script by the schedule's text key, runs it
 * with the schedule option and gathers output, a success flag and errors into a dictionary keyed
 * by schedule id. It then sends that dictionary to ICloudService with the agent's server key, and
 * an exception becomes a failure result, so thrown errors are still reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using log4net;

namespace Aggregator.Agent.Services
{
    /// <summary>
    /// Runs the PowerShell plugin each countermeasure names and posts its result to the cloud.
    /// </summary>
    internal sealed class CounterMeasuresService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CounterMeasuresService));

        private static readonly CounterMeasuresService instance = new CounterMeasuresService();

        internal static CounterMeasuresService Instance => instance;

        private CounterMeasuresService()
        {
        }

        /// <summary>
        /// Returns at once; work items run in parallel, with no order between schedules and no wait
        /// for completion.
        /// </summary>
        internal void Run(List<CounterMeasuresSchedule> schedules)
        {
            foreach (var schedule in schedules)
            {
                // Since C# 5 the foreach variable is a fresh variable per iteration, so each work
                // item captures its own schedule.
                ThreadPool.QueueUserWorkItem(x => Execute(schedule));
            }
        }

        private void Execute(CounterMeasuresSchedule schedule)
        {
            // Id and text key are set first so even a failure report identifies the
            // countermeasure.
            var result = new Dictionary<string, object> { { "id", schedule.Id }, { "textkey", schedule.Textkey } };
            try
            {
                Log.InfoFormat("Running countermeasure {0} ({1}) '{2}'", schedule.Id, schedule.Textkey, schedule.Option);
                // The text key plus .ps1 names the script file; a missing file makes ReadAllText
                // throw, which becomes a failure result.
                RunScript(Path.Combine(AgentContext.CMPowerShellPluginsDirectoryPath, schedule.Textkey + ".ps1"), schedule.Option, result);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Countermeasure {0} ({1}) caught an exception: {2}", schedule.Id, schedule.Textkey, ex.Message);
                result["success"] = false;
                result["error"] = ex.Message;
            }
            ServiceLocator.Instance.GetService<ICloudService>().Countermeasures(AgentContext.Current.ServerKey, result);
        }

        private static void RunScript(string script, string option, Dictionary<string, object> result)
        {
            using (var powershell = PowerShell.Create())
            {
                powershell.AddScript(File.ReadAllText(script)).AddArgument(option);
                result["output"] = string.Join(Environment.NewLine, powershell.Invoke().Select(each => each.ToString()));
                // Success means the error stream stayed empty; a script can produce output and
                // still count as failed.
                result["success"] = !powershell.HadErrors;
                if (powershell.HadErrors)
                {
                    result["error"] = string.Join(Environment.NewLine, powershell.Streams.Error.Select(each => each.ToString()));
                }
            }
        }
    }
}

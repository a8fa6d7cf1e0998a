/*
 * Wraps System.Diagnostics.EventLog to list sources, resolve log names and count matching entries.
 * FindLogNames turns a filter's log type into the names that Count reads. Count walks each log
 * from its newest entry backward and stops at the first entry older than the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using log4net;
using SystemEventLog = System.Diagnostics.EventLog;

namespace Aggregator.Agent.Core.EventLog
{
    internal sealed class EventLogQueryHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EventLogQueryHelper));

        internal IEnumerable<string> FindSourceNamesFromAllLogs()
        {
            var sources = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var log in SystemEventLog.GetEventLogs())
            {
                // Each EventLog returned by GetEventLogs is disposed even when reading its entries
                // fails.
                using (log)
                {
                    try
                    {
                        // The case-insensitive SortedSet merges source names that differ only by
                        // case and keeps them ordered. A log that cannot be read is logged and
                        // skipped.
                        sources.UnionWith(log.Entries.Cast<EventLogEntry>().Select(entry => entry.Source));
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("FindSourceNamesFromAllLogs could not read log {0}: {1}", log.Log, ex.Message);
                    }
                }
            }
            return sources;
        }

        internal string[] FindLogNames(string logType)
        {
            var names = SystemEventLog.GetEventLogs().Select(log => { using (log) { return log.Log; } }).ToArray();
            // A null or empty log type means every log on the machine.
            if (string.IsNullOrEmpty(logType))
            {
                return names;
            }
            // The case-insensitive match returns the system's own spelling, so "application"
            // resolves to "Application".
            var name = names.FirstOrDefault(each => string.Equals(each, logType, StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                throw new ArgumentException(string.Format("event log '{0}' does not exist", logType));
            }
            return new[] { name };
        }

        /// <summary>
        /// Counts the entries of the logs that match the filter and were written in [sinceUtc, untilUtc], newest first.
        /// </summary>
        internal int Count(string[] logNames, EventLogFilter filter, DateTime sinceUtc, DateTime untilUtc)
        {
            var count = 0;
            foreach (var logName in logNames)
            {
                using (var log = new SystemEventLog(logName))
                {
                    var entries = log.Entries;
                    // Walking down from the last index lets the loop stop at the first entry
                    // written before sinceUtc instead of reading the whole log.
                    for (var index = entries.Count - 1; index >= 0; index--)
                    {
                        var entry = entries[index];
                        // TimeWritten is local time, so it is converted to UTC before comparing it
                        // with the UTC bounds.
                        var written = entry.TimeWritten.ToUniversalTime();
                        if (written < sinceUtc)
                        {
                            break;
                        }
                        // Entries written after untilUtc are skipped without ending the loop,
                        // because older entries further back may still fall inside the window.
                        if (written <= untilUtc && filter.Matches(entry))
                        {
                            count++;
                        }
                    }
                }
            }
            return count;
        }
    }
}

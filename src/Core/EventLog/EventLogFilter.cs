/*
 * Reads an event log filter from JSON, checks its regex and tests entries against it. Since gives
 * the start of the counting window. Matches combines every criterion that is set with AND, and a
 * criterion left unset matches everything. ToString serializes the filter back to JSON, and
 * EventLogQueryCache uses that string as a key, so equal filters share one query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core.EventLog
{
    /// <summary>
    /// An event_log schedule's option: which entries to count (log, source, event id, severities, message regex)
    /// and over how many minutes before the collection time (timescale; 0 = the whole log).
    /// </summary>
    internal sealed class EventLogFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EventLogFilter));

        [JsonProperty("log_type")]
        internal string LogType { get; set; }

        [JsonProperty("log_source")]
        internal string Source { get; set; }

        [JsonProperty("event_id")]
        internal long? EventId { get; set; }

        [JsonProperty("log_severity")]
        internal List<string> Severities { get; set; }

        [JsonProperty("filter")]
        internal string MessagePattern { get; set; }

        [JsonProperty("timescale")]
        internal int Timescale { get; set; }

        /// <summary>
        /// With nullOnError false, every error reaches the caller; BuildQueries relies on this to
        /// record why a schedule failed. With true, errors are logged and null is returned.
        /// </summary>
        internal static EventLogFilter FromJson(string json, bool nullOnError)
        {
            try
            {
                // A null json is read as an empty string, for which the deserializer returns null,
                // so it ends in the ArgumentException below.
                var filter = JsonConvert.DeserializeObject<EventLogFilter>(json ?? string.Empty);
                if (filter == null)
                {
                    throw new ArgumentException("the event log filter is empty");
                }
                if (!string.IsNullOrEmpty(filter.MessagePattern))
                {
                    // The Regex is built only to validate the pattern, so a bad pattern fails here
                    // rather than on every Matches call.
                    new Regex(filter.MessagePattern);
                }
                return filter;
            }
            catch (Exception ex) when (nullOnError)
            {
                Log.WarnFormat("EventLogFilter could not read '{0}': {1}", json.PrettyNull(), ex.Message);
                return null;
            }
        }

        internal DateTime Since(DateTime collectionUtc)
        {
            // With timescale 15 and collection 10:00 UTC, the window starts at 09:45. Zero or a
            // negative value gives DateTime.MinValue, which means the whole log.
            return Timescale > 0 ? collectionUtc.AddMinutes(-Timescale) : DateTime.MinValue;
        }

        internal bool Matches(EventLogEntry entry)
        {
            // The event id is compared with the low 16 bits of InstanceId, so InstanceId
            // 0x40001001 matches event id 4097. Severities are compared case-insensitively with
            // the EntryType name, such as "Error". The message regex is case-sensitive, and a null
            // message is tested as empty.
            return (string.IsNullOrEmpty(Source) || string.Equals(Source, entry.Source, StringComparison.OrdinalIgnoreCase))
                && (!EventId.HasValue || EventId.Value == (entry.InstanceId & 0xFFFF))
                && (Severities == null || !Severities.Any() || Severities.Any(each => string.Equals(each, entry.EntryType.ToString(), StringComparison.OrdinalIgnoreCase)))
                && (string.IsNullOrEmpty(MessagePattern) || Regex.IsMatch(entry.Message ?? string.Empty, MessagePattern));
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}

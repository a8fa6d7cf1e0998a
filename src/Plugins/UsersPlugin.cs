/*
 * Counts distinct user accounts with an interactive session, using two WMI queries. One lists the
 * logon ids of sessions with logon type 2, 10 or 11 (interactive, remote interactive and cached
 * interactive). The other pairs accounts with logon sessions. CountUsers keeps the pairs whose
 * session is interactive and counts distinct account paths case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class UsersPlugin : IPlugin
    {
        private const string LoggedInUsers = "logged_in_users";
        private const string InteractiveSessions = "select LogonId from Win32_LogonSession where LogonType = 2 or LogonType = 10 or LogonType = 11";
        private const string LoggedOnUsers = "select Antecedent, Dependent from Win32_LoggedOnUser";
        private static readonly ILog Log = LogManager.GetLogger("MetricLogger");

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            Log.Debug("Performing 'Users Plugin' Discovery");
            // An empty dictionary: this plugin offers no options.
            return new Dictionary<string, object>();
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return new Dictionary<string, string>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            if (pluginResource.ResourceTextKey != LoggedInUsers)
            {
                // Any resource key other than logged_in_users throws instead of returning null.
                throw new ArgumentOutOfRangeException("pluginResource",
                    string.Format("Users Plugin: resource '{0}' unknown", pluginResource.ResourceTextKey));
            }

            try
            {
                // A set, so checking each pair's session is a hash lookup.
                var sessions = new HashSet<string>(Query(InteractiveSessions, each => each["LogonId"].ToString()));
                // Each pair holds the WMI object paths of the account (Antecedent) and the logon
                // session (Dependent) as text.
                var loggedOn = Query(LoggedOnUsers, each => new KeyValuePair<string, string>(each["Antecedent"].ToString(), each["Dependent"].ToString()));
                return CountUsers(loggedOn, sessions);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Users Plugin caught an exception: {0}", ex.Message);
                return null;
            }
        }

        internal static int CountUsers(IEnumerable<KeyValuePair<string, string>> accountToSession, ICollection<string> sessions)
        {
            // E.g. pairs (DOMAIN\a, session 1), (domain\A, session 2) and (b, session 9) with
            // sessions {1, 2} count 1: b's session is not interactive, and the two a paths match
            // once lowercased.
            return accountToSession
                .Where(each => sessions.Contains(KeyValue(each.Value, "LogonId")))
                .Select(each => each.Key.ToLowerInvariant())
                .Distinct()
                .Count();
        }

        private static string KeyValue(string path, string key)
        {
            // Finds key=" in the path and returns the text up to the next quote; e.g. a path
            // containing LogonId="123" gives 123.
            var start = path.IndexOf(key + "=\"", StringComparison.Ordinal);
            if (start < 0)
            {
                // A path without the key gives null, which matches no session.
                return null;
            }
            start += key.Length + 2;
            return path.Substring(start, path.IndexOf('"', start) - start);
        }

        private static List<T> Query<T>(string query, Func<ManagementBaseObject, T> select)
        {
            // Queries the root\cimv2 namespace; the searcher and its results are disposed after
            // the rows are copied into a list.
            using (var searcher = new ManagementObjectSearcher(@"root\cimv2", query))
            using (var collection = searcher.Get())
            {
                return collection.Cast<ManagementBaseObject>().Select(select).ToList();
            }
        }
    }
}

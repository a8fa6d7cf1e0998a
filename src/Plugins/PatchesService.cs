/*
 * Queries the Windows Update Agent through its COM session for pending, visible software updates,
 * and keeps three results from each run: counts per MSRC severity, counts of important and
 * optional updates, and the date of the first update-history entry. Update runs the search once
 * and passes the same collection to both counting helpers, then reads the history. The getters
 * only read the cached values. Each helper builds its counts in a local dictionary and then merges
 * them into a shared cache under a lock, so a failed pass leaves earlier counts in place. A
 * missing key, or no history date yet, is reported as null.
 */
using Aggregator.Agent.Core.Extensions;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using WUApiLib;

namespace Aggregator.Agent.Plugins
{
    internal sealed class PatchesService
    {
        private static readonly ILog Log =
                LogManager.GetLogger(typeof(PatchesServiceHost));

        /// <summary>
        /// Maps each severity to its count of matching pending updates, stored as float for the
        /// metric getters; every access locks on the dictionary itself.
        /// </summary>
        private readonly Dictionary<SecurityUpdatesSeverity, float> SecurityUpdatesCache =
                new Dictionary<SecurityUpdatesSeverity, float>();
        private readonly Dictionary<UpdatesCountTypes, int> BrowseableUpdates =
                new Dictionary<UpdatesCountTypes, int>();
        /// <summary>
        /// Null until a history query succeeds. It is reset to null when the query throws, and left
        /// unchanged when the history is empty.
        /// </summary>
        private DateTime? LastUpdateDate;

        /// <summary>
        /// The single shared instance is created when the type is initialized; the private
        /// constructor keeps others from being built.
        /// </summary>
        static readonly PatchesService instance = new PatchesService();

        private PatchesService() { }

        internal static PatchesService Instance { get { return instance; } }

        /// <summary>
        /// Search criteria for the update searcher: updates that are not installed, not hidden, and
        /// of software type.
        /// </summary>
        const string UpdateSearchQuery = "IsInstalled=0 and IsHidden=0 and Type='Software'";

        /// <summary>
        /// Returns whole days between utcFrom and the cached date. TimeSpan.Days truncates, so a
        /// gap of 2 days 21 hours gives 2, and a date later than utcFrom gives a negative count.
        /// </summary>
        internal float? GetLastUpdateDays(DateTime utcFrom)
        {
            if (LastUpdateDate != null)
                return (utcFrom - LastUpdateDate.Value).Days;

            return null;
        }

        /// <summary>
        /// Returns the cached count for the type, or null if no run has stored one yet.
        /// </summary>
        internal float? GetBrowseableUpdate(UpdatesCountTypes type)
        {
            lock (BrowseableUpdates)
            {
                return BrowseableUpdates.ContainsKey(type)
                        ? BrowseableUpdates[type]
                        : (float?)null;
            }
        }

        internal float? GetSecurityCount(SecurityUpdatesSeverity severity)
        {
            lock (SecurityUpdatesCache)
            {
                return SecurityUpdatesCache.ContainsKey(severity)
                        ? SecurityUpdatesCache[severity]
                        : (float?)null;
            }
        }

        /// <summary>
        /// Runs one full refresh. Any exception from the session, the search or the counting is
        /// logged and swallowed, so callers never see a failure and the caches keep what they held.
        /// </summary>
        internal void Update()
        {
            var now = DateTime.Now;

            Log.Debug("Performing patches update");

            try
            {
                // The session object is created from its COM ProgID at run time.
                var session = (UpdateSession)Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
                var search = session.CreateUpdateSearcher();
                var result = search.Search(UpdateSearchQuery);
                var updates = result.Updates;

                // Both helpers read the same result set, so the severity counts and the
                // important/optional counts describe one search.
                UpdateSecurityItems(updates);
                UpdateBrowseableUpdates(updates);

                if (search.GetTotalHistoryCount() > 0)
                {
                    try
                    {
                        // Only one history entry, starting at index 0, is requested, and its Date
                        // becomes the cached last update date.
                        LastUpdateDate = search.QueryHistory(0, 1)
                                            .Cast<IUpdateHistoryEntry>()
                                            .Select(entry => entry.Date)
                                            .First();
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Could not query last update date: {0}", ex.Message);
                        LastUpdateDate = null;
                    }
                }

                session = null;
                search = null;
                updates = null;

            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Update caught an exception: {0}", ex.Message);
            }
            finally
            {
                // Runs whether or not the refresh failed, and logs the wall time since the start.
                Log.InfoFormat("Update complete {0}", DateTime.Now.Subtract(now).FormatElapsed());
            }
        }

        /// <summary>
        /// Builds a count for every severity enum value except None. An update counts toward a
        /// severity only when its MsrcSeverity string equals that enum member's name exactly.
        /// </summary>
        private void UpdateSecurityItems(UpdateCollection updates)
        {
            var results = new Dictionary<SecurityUpdatesSeverity, float>();

            try
            {
                foreach (SecurityUpdatesSeverity severity in Enum.GetValues(typeof(SecurityUpdatesSeverity)))
                {
                    if (severity == SecurityUpdatesSeverity.None)
                        continue;

                    results[severity] =
                        updates.Cast<IUpdate5>()
                                    .Where(update => (update.MsrcSeverity == severity.ToString()))
                                    .Count();
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Security updates failed with error: {0}", ex.Message);
                // Clearing discards partial counts, so the merge below changes nothing and the
                // cache keeps the previous run's values.
                results.Clear();
            }

            // Keys are overwritten but never removed, so a severity stays in the cache once it has
            // been stored.
            lock (SecurityUpdatesCache)
            {
                foreach (var key in results.Keys)
                    SecurityUpdatesCache[key] = results[key];
            }
        }

        /// <summary>
        /// Splits the updates by BrowseOnly: false counts as Important and true as Optional. For
        /// example, five updates of which two are browse-only give Important 3 and Optional 2.
        /// </summary>
        private void UpdateBrowseableUpdates(UpdateCollection updates)
        {
            var results = new Dictionary<UpdatesCountTypes, int>();

            try
            {
                results[UpdatesCountTypes.Important] =
                        updates.Cast<IUpdate5>()
                                .Where(update => update.BrowseOnly == false)
                                .Count();
                results[UpdatesCountTypes.Optional] =
                        updates.Cast<IUpdate5>()
                                .Where(update => update.BrowseOnly == true)
                                .Count();
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Browseable updates failed with error: {0}", ex.Message);
                // As in the severity helper, a failure here leaves both counts at their previous
                // values.
                results.Clear();
            }

            lock (BrowseableUpdates)
            {
                foreach (var key in results.Keys)
                    BrowseableUpdates[key] = results[key];
            }
        }
    }
}

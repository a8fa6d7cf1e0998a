/*
 * Reads a filesystem measurement for the path held in the schedule option and returns it as a
 * float. The measurement can be age in minutes, existence as 1 or 0, size in KiB, or a file count.
 * CollectMetric first replaces each '$' date token in the path with the current local date, then
 * branches on the resource key. The existence check alone accepts '*' wildcards, which
 * GetAllMatchingPaths resolves one path segment at a time. Missing targets throw rather than
 * returning null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using System.IO;
using log4net;
using System.Text.RegularExpressions;

namespace Aggregator.Agent.Plugins
{
    public class FilePlugin : IPlugin
    {
        /// <summary>
        /// These keys are matched against ResourceTextKey in CollectMetric, and each one selects
        /// one measurement; any other key throws ArgumentOutOfRangeException.
        /// </summary>
        private const string FileCreated = "file.created";
        private const string FileExists = "file.exists";
        private const string FileModified = "file.modified";
        private const string FileSize = "file.size";
        private const string FilesInDirectory = "file.dir_size";
        private const string FilesInDirectoryRecursive = "file.dir_size_rec";
        private const string DirectorySizeRecursive = "directory.size_rec";
        private static readonly ILog Log = LogManager.GetLogger("MetricLogger");


        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            Log.Debug("Performing 'File Plugin' Discovery");
            // The flag marks this resource as needing a free-text option, because the target path
            // comes from schedule.Option and no options are discovered.
            pluginResource.RequiresOptionTextField = true;
            var results = new Dictionary<string, object>();
            return results;
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return new Dictionary<String, String>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            var path = schedule.Option;

            Log.DebugFormat("Collecting 'File Plugin' Metrics with options: {0}", path);

            // A null or empty option throws here, before any date substitution runs.
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("Option value containing the filesytem resource cannot be empty");

            //find all substitutions in the path name
            const string pattern = @"\$.[^$\\]+";
            // Each match runs from a '$' up to the next '$' or backslash, so all text in that path
            // segment becomes a date format. For example, "$YYYY-MM-DD" becomes "yyyy-MM-dd" and
            // is replaced by today's local date in that form.
            foreach (var match in Regex.Matches(path, pattern))
            {
                var toReplace = match.ToString();

                //format the date for the specification passed 
                var format = toReplace
                    .Replace("YYYY", "yyyy")
                    .Replace("YY", "yy")
                    .Replace("MM", "MM")
                    .Replace("DD", "dd")

                    .Replace("hh", "HH")
                    .Replace("mm", "mm")
                    .Replace("ss", "ss")

                    .Replace("Z", "zzz")
                    .Replace("$", "")
                    .Replace(":", " ")
                    .Trim();

                // DateTime.Now gives local time for the substituted name, while the age cases
                // below measure against UTC.
                var formattedDate = DateTime.Now.ToString(format);
                path = path.Replace(toReplace, formattedDate);
            }

            long dirSize;
            switch (pluginResource.ResourceTextKey)
            {
                // This returns the minutes since creation and tries a file before a directory; an
                // item created 90 seconds ago yields 1.5.
                case FileCreated:
                    if (File.Exists(path))
                    {
                        return (float)((DateTime.UtcNow - File.GetCreationTimeUtc(path)).TotalMinutes);
                    }
                    if (Directory.Exists(path))
                    {
                        return (float)((DateTime.UtcNow - Directory.GetCreationTimeUtc(path)).TotalMinutes);
                    }
                    throw new FileNotFoundException(path);
                case FileExists:
                    // Wildcard paths count as existing when at least one file matches; this case
                    // never throws for a missing path.
                    return DoesFileExist(path) ? 1 : 0;
                case FileModified:
                    if (File.Exists(path))
                    {
                        return (float)((DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalMinutes);
                    }
                    if (Directory.Exists(path))
                    {
                        return (float)((DateTime.UtcNow - Directory.GetLastWriteTimeUtc(path)).TotalMinutes);
                    }
                    throw new FileNotFoundException(path);
                case FileSize:
                    if (File.Exists(path))
                        return (float)(new FileInfo(path).Length / 1024.0);
                    throw new FileNotFoundException(path);
                case FilesInDirectory:
                    if (Directory.Exists(path))
                        return Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly).Length;
                    throw new FileNotFoundException(path);
                case FilesInDirectoryRecursive:
                    if (Directory.Exists(path))
                        return Directory.GetFiles(path, "*", SearchOption.AllDirectories).Length;
                    throw new FileNotFoundException(path);
                case DirectorySizeRecursive:
                    var dirInfo = new DirectoryInfo(path);
                    if (!dirInfo.Exists)
                    {
                        throw new DirectoryNotFoundException(path);
                    }

                    // File lengths from the whole tree are summed in a long to avoid int overflow,
                    // then reported in KiB.
                    dirSize = 0;
                    var files = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        dirSize += file.Length;
                    }

                    return (float)(dirSize / 1024.0);
                default:
                    throw new ArgumentOutOfRangeException(string.Format("Filesystem resource '{0}' unknown", pluginResource.ResourceTextKey));
            }
        }
        public bool DoesFileExist(string path)
        {
            // Only '*' triggers the pattern search; a path whose only wildcard is '?' goes to the
            // plain existence check and is taken literally.
            if (path.Contains("*"))
            {
                return GetAllMatchingPaths(path).ToList().Count > 0;
            }
            return File.Exists(path) || Directory.Exists(path);
        }

        IEnumerable<string> GetAllMatchingPaths(string pattern)
        {
            Log.Debug($"File Plugin: Find all file paths with pattern: {pattern}");
            var dirSep = Path.DirectorySeparatorChar;

            // For example, "C:\logs\*\app?.log" splits into root "C:" and pattern
            // "logs\*\app?.log". A wildcard in the root segment is rejected.
            var patternParts = pattern.Split(dirSep);
            if (patternParts[0].Contains('*') || patternParts[0].Contains('?'))
                throw new ArgumentException("path root must not have a wildcard", "");

            return GetAllMatchingPathsInternal(String.Join(dirSep.ToString(), patternParts.Skip(1)), patternParts[0]);
        }

        IEnumerable<string> GetAllMatchingPathsInternal(string pattern, string root)
        {
            Log.Debug($"File Plugin: Find all file paths with pattern: {pattern} and root: {root}");
            var separator = Path.DirectorySeparatorChar;

            var parts = pattern.Split(separator);
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Contains('*') || parts[i].Contains('?'))
                {
                    // This builds the directory made of the parts before the first wildcard. When
                    // i is 0 the result ends with a trailing separator, e.g. root "C:\logs\x"
                    // gives "C:\logs\x\".
                    var searchPath = $"{root}{separator}{String.Join(separator.ToString(), parts.Take(i))}";
                    // A missing directory yields no matches instead of throwing.
                    if (!Directory.Exists(searchPath))
                        return new string[0];

                    // A wildcard in the last segment matches files. An earlier one matches
                    // directories, and the rest of the pattern is searched lazily under each of
                    // them.
                    return (i == parts.Length - 1) ?
                        Directory.EnumerateFiles(searchPath, parts[i], SearchOption.TopDirectoryOnly) :
                        Directory.EnumerateDirectories(searchPath, parts[i], SearchOption.TopDirectoryOnly)
                            .SelectMany(dir =>
                                GetAllMatchingPathsInternal(
                                    string.Join(separator.ToString(), parts.Skip(i + 1)),
                                    dir)
                            );
                }
            }

            // When no wildcard remains, the assembled path matches only if it is an existing file;
            // a directory there does not match.
            var path = $"{root}{separator}{String.Join(separator.ToString(), parts)}";
            return File.Exists(path) ? new[] { path } : new string[0];
        }

    }
}

/*
 * Counts lines, or regex matches, added to a text file since the previous collection, and reports
 * them over a sliding window of minutes. The read offset and the file size are kept per schedule
 * Id in registry values under the product's key in HKLM\SOFTWARE. Each count is stored in local
 * storage with its UTC time, older samples are pruned, and the window's figure is read back.
 * Discover returns nothing, and GetConfig reads the resource's configuration section.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.Core;
using Aggregator.Agent.Utilities;
using System.Text.RegularExpressions;
using Aggregator.Agent.Services;
using Aggregator.Agent.Context;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Aggregator.Agent.Plugins
{
    public class WindowsFileLog : IPlugin
    {
        private static readonly ILog Log = LogManager.GetLogger("MetricLogger");

        public class WindowsFileLogOptions
        {
            public string filter { get; set; }
            public List<string> log_severity { get; set; }
            public string log_source { get; set; }
            public string log_type { get; set; }
            public int timescale { get; set; }
        }

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            return new Dictionary<string, object>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            var option = schedule.Option;
            var pluginName = pluginResource.PluginName;

            if (string.IsNullOrEmpty(option))
                throw new NotSupportedException(string.Format("Windows File Metric {0} does not exist", pluginName));

            // The schedule's option holds these options as JSON; log_source, filter and timescale
            // drive collection.
            var options = JsonConvert.DeserializeObject<WindowsFileLogOptions>(option);

            if (string.IsNullOrEmpty(options.log_source))
                throw new NotSupportedException("Windows File Metric: 'log_source' cannot be empty or null");

            return ReadFileLineCount(schedule.Id, options.log_source, options.filter, options.timescale);
        }

        public float ReadFileLineCount(int id, string path, string pattern, int timescale)
        {
            long newSize = 0;
            var collectedTime = DateTime.UtcNow;
            var fileInfo = new FileInfo(path);

            if (!fileInfo.Exists)
                throw new NotSupportedException(
                    string.Format("Windows File Metric: Provided file path '{0}' doesn't exists", path));

            // The length is taken before reading and stored with the offset, so a later call can
            // detect a file that has shrunk.
            newSize =  fileInfo.Length;

            int lineCount = 0;
            // FileShare.ReadWrite lets the file be read while another process keeps it open for
            // writing.
            using (StreamReader sr = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                var basePos = GetBaseStreamPosition(id, newSize);
                // -1 means no usable offset, because none was stored or the file shrank, and
                // reading then starts from the beginning.
                if (basePos != -1)
                {
                    //need to deal with files that the file has rolled over
                    //so if the length is less than the last known ones
                    //reset this to 0
                    sr.BaseStream.Position = basePos;
                }

                String line;
                // Reading runs to the end, so the saved position is the file's end and the next
                // call starts with newly appended text.
                while ((line = sr.ReadLine()) != null)
                {
                    // Without a pattern each line counts once. With one, a line adds its number of
                    // regex matches, which may be zero or several.
                    if (string.IsNullOrEmpty(pattern))
                        lineCount++;
                    else
                        lineCount += Regex.Matches(line, pattern).Count;
                }

                //save the last position read
                SetStreamPosition(id, sr.BaseStream.Position, newSize);
            }

            // With timescale 15 and collection at 10:00 UTC, samples older than 09:45 are deleted
            // and the result is read from those since then.
            var expiredTime = collectedTime.AddMinutes(-timescale);

            // Insert, prune and query run in this order so the new sample is part of the returned
            // figure.
            LocalStorageService.Instance.InsertWindowsFileLogMetric(id, lineCount, collectedTime);
            LocalStorageService.Instance.DeleteWindowsFileLogMetric(id, expiredTime);
            lineCount = LocalStorageService.Instance.GetWindowsFileLogMetricCount(id, expiredTime);

            return lineCount;
        }

        private long GetBaseStreamPosition(int id, long newSize)
        {
            // The view follows the operating system's bitness, so a 32-bit process reads the same
            // keys a 64-bit one would.
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var softwareKey = baseKey.OpenSubKey("SOFTWARE"))
            using (var productKey = softwareKey.OpenSubKey(AgentContext.Product.Classify()))
            {
                if (productKey != null)
                {
                    var pos = Convert.ToInt64(productKey.GetValue("Windows_File_Log_Plugin_" + id, -1));
                    var prevSize = Convert.ToInt64(productKey.GetValue("Windows_File_Log_Plugin_" + id + "_Size", -1));

                    // Missing values default to -1. A stored size of 2000 with a current length of
                    // 800 signals a rolled-over file, so reading restarts at 0.
                    if (prevSize > newSize)
                        return -1;

                    return pos;
                }
            }

            return -1;
        }

        /// <summary>
        /// Opens the product key writable. Any failure is logged at Debug and ignored, which leaves
        /// the old offset, so the next read repeats text already counted.
        /// </summary>
        private void SetStreamPosition(int id, long position, long size)
        {
            try
            {
                var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var softwareKey = baseKey.OpenSubKey("SOFTWARE"))
                using (var productKey = softwareKey.OpenSubKey(AgentContext.Product.Classify(), true))
                {
                    if (productKey != null)
                    {
                        productKey.SetValue("Windows_File_Log_Plugin_" + id, position);
                        productKey.SetValue("Windows_File_Log_Plugin_" + id + "_Size", size);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Unable to save stream position");
                Log.Debug("Windows File Metric: "+ex.Message);
            }
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            // Returns the configuration dictionary under the resource's ConfigTextKey, or an empty
            // one when that is absent.
            return AgentContext.Current.Config.Value<Dictionary<string, string>>(pluginResource.ConfigTextKey, null) ?? new Dictionary<string, string>();
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Timers;
using Aggregator.Agent.Context;
using Aggregator.Agent.Plugins;
using ICSharpCode.SharpZipLib.Zip;
using log4net;

namespace Aggregator.Agent.Workers
{
    /// <summary>
    /// Periodically downloads the zip archives listed in CounterMeasuresRemotePlugins and unpacks
    /// them into the PowerShell plugins directory.
    /// </summary>
    public class CounterMeasuresRefreshPluginsWorker : IWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CounterMeasuresRefreshPluginsWorker));
        private readonly object Lock = new object();
        private Timer _timer;
        private bool stopped;

        private IPluginFactory PluginFactory { get; set; }

        public CounterMeasuresRefreshPluginsWorker(IPluginFactory pluginFactory)
        {
            PluginFactory = pluginFactory;
        }

        public void Initialize()
        {
            // With counter measures off or a non-positive interval no timer is created; Start
            // repeats this check and Stop checks for null.
            if (AgentContext.Current.EnableCounterMeasures && AgentContext.Current.CounterMeasuresRefreshPluginInterval > 0)
            {
                _timer = new System.Timers.Timer(AgentContext.Current.CounterMeasuresRefreshPluginInterval);
                _timer.Elapsed += OnTimedEvent;
                // One-shot timer: OnTimedEvent rearms it after each run completes, so runs never
                // overlap even if one outlasts the interval.
                _timer.AutoReset = false;
            }
           
        }

        public void Start()
        {
            if (AgentContext.Current.EnableCounterMeasures && AgentContext.Current.CounterMeasuresRefreshPluginInterval > 0)
            {
                Log.Debug("Starting CounterMeasuresRefreshPlugins Worker");
                stopped = false;
                _timer.Start();
            }
        }

        public void Stop()
        {
            Log.Debug("Stopping CounterMeasuresRefreshPlugins Worker");
            lock (Lock)
            {
                // Set under the lock so a run that is finishing cannot rearm the timer after Stop.
                stopped = true;
                if (_timer != null)
                {
                    _timer.Stop();
                }
            }
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            Log.Info("Performing CounterMeasuresRefreshPlugins");
            // Any failure abandons the remaining URLs for this run, but the timer is still rearmed
            // below.
            try
            {
                // Handle each plugin refresh. This will be a comma-separated list of URLs to a zip file
                var urls = AgentContext.Current.CounterMeasuresRemotePlugins.Split(',');
                var psPluginsDir = AgentContext.CMPowerShellPluginsDirectoryPath;

                if (!Directory.Exists(psPluginsDir))
                {
                    Directory.CreateDirectory(psPluginsDir);
                }

                foreach (var url in urls)
                {
                    Log.Info(string.Format("Downloading counter measures plugins from {0}...\n", url));
                    // The local zip takes the URL's last segment, e.g. a URL ending in /p.zip is
                    // saved as p.zip.
                    var fileName = Path.GetFileName(url);
                    var localFile = Path.Combine(psPluginsDir, fileName);
                    using (var client = new WebClient())
                    {
                        client.DownloadFile(url, localFile);
                    }

                    Log.Info(string.Format("Extracting {0} to {1}...\n", fileName, psPluginsDir));  
                    ExtractToDirectory(localFile, psPluginsDir, true);

                    // Only the downloaded archive is removed; the extracted files stay.
                    File.Delete(localFile);
                }
                
                Log.Info("Counter Measures Refresh Plugins finished");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Log.InfoFormat("Counter Measures Refresh Plugins failed with message: {0}", ex.Message);                
            }
            // Rearm only while Stop has not run; shares the lock with Stop.
            lock (Lock)
            {
                if (!stopped)
                {
                    Start();
                }
            }
        }

        private void ExtractToDirectory(string zip, string destination, bool overwrite)
        {
            using (var input = new ZipInputStream(File.OpenRead(zip)))
            {
                ZipEntry entry;
                while ((entry = input.GetNextEntry()) != null)
                {
                    Console.WriteLine(entry.Name);
                    var directoryName = Path.GetDirectoryName(entry.Name);
                    var fileName = Path.GetFileName(entry.Name);
                    // Entries whose resolved path lands outside the destination, e.g. through
                    // "..", are skipped.
                    if (!Path.GetFullPath(Path.Combine(destination, entry.Name)).StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar))
                    {
                        continue;
                    }

                    // create directory
                    if (directoryName.Length > 0)
                    {
                        Directory.CreateDirectory(Path.Combine(destination, directoryName));
                    }

                    // Directory entries have an empty file name and produce no file.
                    if (fileName != String.Empty)
                    {
                        // File.Create truncates an existing file, so refreshed plugins replace
                        // older copies.
                        using (var streamWriter = File.Create(Path.Combine(destination, entry.Name)))
                        {
                            int size = 2048;
                            var data = new byte[2048];
                            while (true)
                            {
                                // Read returns 0 at the end of the current entry, not the whole
                                // archive.
                                size = input.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

using System;
using System.Linq;
using System.Timers;
using Aggregator.Agent.Context;
using Aggregator.Agent.DEM;
using Aggregator.Agent.Services;
using log4net;

namespace Aggregator.Agent.Workers
{
    /// <summary>
    /// Checks 5 seconds after Start, then hourly. The timer is one-shot and is re-armed only after
    /// a check ends, so checks never overlap.
    /// </summary>
    internal sealed class PythonUpdateWorker : IWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PythonUpdateWorker));

        private const double FirstInterval = 5 * 1000;
        private const double TimerInterval = 60 * 60 * 1000;

        private readonly object Lock = new object();
        private Timer timer;

        public void Initialize()
        {
            timer = new Timer(FirstInterval) { AutoReset = false };
            timer.Elapsed += OnTimedEvent;
        }

        public void Start()
        {
            // Start before Initialize does nothing.
            if (timer != null) timer.Start();
        }

        public void Stop()
        {
            lock (Lock)
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                UpdateChecker();
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Checker update caught an exception: {0}", ex.Message);
            }
            finally
            {
                // Shares the lock with Stop, so a check that ends after Stop sees null and does
                // not restart a disposed timer.
                lock (Lock)
                {
                    if (timer != null)
                    {
                        // From the second run on, the interval is one hour.
                        timer.Interval = TimerInterval;
                        timer.Start();
                    }
                }
            }
        }

        internal bool UpdateChecker()
        {
            var bridge = ServiceLocator.Instance.GetService<IPythonBridge>();
            var latest = ServiceLocator.Instance.GetService<ICloudService>().GetCheckerInfo()
                .Where(each => each.Name == PythonBridgeService.ComponentName)
                .OrderByDescending(each => each.Version)
                .FirstOrDefault();
            var installed = bridge.Components.Where(each => each.Item1 == PythonBridgeService.ComponentName).Select(each => each.Item2).FirstOrDefault();
            // Nothing is published, or the installed version is equal or newer. A missing
            // installed entry (null) counts as out of date.
            if (latest == null || (installed != null && installed >= latest.Version))
            {
                Log.InfoFormat("Checker version {0} is up to date", installed);
                return false;
            }

            var download = new DEMDownloadInfo(latest) { DownloadResult = DownloadService.Instance.Download(latest) };
            using (download.DownloadResult)
            {
                if (!download.DownloadResult.Ok)
                {
                    Log.ErrorFormat("Download of checker version {0} failed", latest.Version);
                    return false;
                }
                // Extracts inside the using block while the downloaded file still exists. The
                // files go into the home directory before bridge.Update runs.
                ZipFileService.Instance.Extract(download.DownloadResult.DownloadedFile.FullName, AgentContext.HomeDirectory);
            }
            bridge.Update();
            Log.InfoFormat("Installed checker version {0}", latest.Version);
            return true;
        }
    }
}

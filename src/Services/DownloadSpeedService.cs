/*
 * Measures download speed in the background on a dedicated thread and keeps the latest result for
 * other code to read through the shared instance. Start launches a loop that wakes about every two
 * minutes, checks whether a download speed schedule is configured, and runs a speed test at most
 * about once an hour. Shutdown sets the wait handle the loop sleeps on, which ends the loop after
 * its current pass. Both calls return without doing anything while the configured mode is Off.
 */
using System;
using System.Linq;
using System.Threading;
using Aggregator.Agent.Context;
using log4net;
using SpeedTest.Net.Helpers;

namespace Aggregator.Agent.Services
{
    internal sealed class DownloadSpeedService : Core.ComponentModel.IServiceHost
    {
        public void Start()
        {
            if (AgentContext.Current.DownloadSpeedMode == DownloadSpeedServiceMode.Off) return;
            // A background thread, so a still-running loop does not keep the process alive at
            // exit; the thread ends when Sample returns after Shutdown.
            new Thread((o) =>
            {
                Sample();
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Signals the measurement task
        /// to stop on its next opportunity.
        /// </summary>
        public void Shutdown()
        {
            if (AgentContext.Current.DownloadSpeedMode == DownloadSpeedServiceMode.Off) return;
            // Makes the loop's WaitOne return true, which ends the do-while; nothing resets the
            // handle, so any later wait also returns at once.
            this.Waiter.Set();
        }

        #region Fields
        /// <summary>
        /// Target length of one loop pass, counting the time spent measuring.
        /// </summary>
        private readonly TimeSpan sampleInterval = TimeSpan.FromMinutes(2); 
        /// <summary>
        /// Time of the last measurement attempt, null until the first one; it is set even when the
        /// attempt threw, so a failure also waits out the hourly gap.
        /// </summary>
        private DateTime? lastSampleTime;
        #endregion

        #region Events
        /// <summary>
        /// Manual-reset, so once set it stays signalled for every remaining wait.
        /// </summary>
        private readonly ManualResetEvent Waiter = new ManualResetEvent(false);

        internal static DownloadSpeedService Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Speed from the most recent attempt, logged as Mb/s; null before the first attempt and
        /// after an attempt that threw.
        /// </summary>
        internal float? Latest { get; private set; }
        #endregion

        #region Measurement

        private void Sample()
        {
            Log.Debug("Startup");
            int sleepTimeMsecs = (int)this.sampleInterval.TotalMilliseconds;

            // Look up and create a download speed configuration based off user's settings
            var downloadConfig = AgentContext.Current.DownloadProfile;
            DownloadConfiguration configuration = null;
            // Any profile other than these three leaves configuration null, and that null is
            // passed to the client unchanged.
            switch (downloadConfig)
            {
                case DownloadSpeedProfile.Broadband:
                    configuration = DownloadConfiguration.Broadband;
                    break;
                case DownloadSpeedProfile.Dialup:
                    configuration = DownloadConfiguration.Dialup;
                    break;
                case DownloadSpeedProfile.Fiber:
                    configuration = DownloadConfiguration.Fiber;
                    break;
            }

            // Get a list of blacklisted paths 
            var blacklisted = AgentContext.Current.SpeedtestBlacklist;
            int sleep;
            do
            {
                var start = DateTime.Now;
                if (this.HasSchedule()) // only do these expensive queries if the speedtest is scheduled
                {
                    var due = true;
                    // With no earlier attempt the test is due at once. Example: after an attempt
                    // at minute 0, every wake up to minute 60 is skipped, and the next test runs
                    // on the first wake after that, about minute 62.
                    if (this.lastSampleTime.HasValue)
                    {
                        var span = start.Subtract(this.lastSampleTime.Value);
                        if (span.TotalMinutes <= 60) // only sample every hour
                        {
                            due = false;
                        }
                    }

                    if (due)
                    {
                        float? speed=null;
                        try
                        {
                            // Get the current download speed
                            speed = SpeedTest.Net.SpeedTestHttpClient.GetDownloadSpeed(blacklisted, configuration);
                        }
                        catch (Exception ex)
                        {
                            Log.ErrorFormat("SampleSpeed caught an exception: {0}", ex.Message);
                        }

                        // Stored whether or not a value came back, so a failed attempt replaces an
                        // older good value with null.
                        this.Latest = speed;
                        this.lastSampleTime = DateTime.Now;
                        if (this.Latest.HasValue)
                        {
                            Log.InfoFormat("{0} sample -> {1} Mb/s", DownloadSpeedServiceMode.Speedtest, this.Latest);
                        }
                    }
                }

                var elapsed = DateTime.Now.Subtract(start);
                // Subtracts this pass's work from the interval: a 30 s test leaves 90000 ms to
                // sleep, while a test longer than two minutes clamps to 0, so the next pass starts
                // at once unless shutdown was signalled.
                sleep = Math.Max(0, (int)(sleepTimeMsecs - elapsed.TotalMilliseconds));
            } while (!Waiter.WaitOne(sleep));
            Log.Info("Shutdown");
        }

        private bool HasSchedule()
        {
            var schedules = AgentContext.Current.PluginResourceSchedules;
            if (schedules == null || !schedules.Any()) return false;
            // True when any schedule carries this exact resource key; a null or empty list has
            // already returned false.
            var schedule = schedules.Where(each => each.PluginResourceTextKey == "dem.dem.downloadspeed").FirstOrDefault();
            return schedule != null;
        }

        #endregion

        #region Singleton Implementation
        private DownloadSpeedService() { }

        /// <summary>
        /// Created once when the class initialises and exposed through Instance; the private
        /// constructor stops any other instance being made.
        /// </summary>
        private static readonly DownloadSpeedService instance = new DownloadSpeedService();

        #endregion

        #region Logger
        private static readonly ILog Log = LogManager.GetLogger(typeof(DownloadSpeedService));
        #endregion
    }
}

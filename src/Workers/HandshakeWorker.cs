/*
 * Retries a handshake on a one-shot timer until the response carries a ServerKey. It then raises
 * HandshakeComplete, deletes the saved manifest and stops. The constructor builds the request from
 * the context's aggregator URLs and version, and reads the properties from the saved manifest in
 * the home directory. Initialize does nothing, so the worker can start right after construction.
 * Failed attempts log any Error entry and re-arm the timer unless Stop has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.Installer;
using Aggregator.Agent.Logging;
using log4net;
using Log = log4net.ILog;

namespace Aggregator.Agent.Workers
{
    class HandshakeWorker : IWorker
    {
        private static readonly Log Log = LogManager.GetLogger(typeof(HandshakeWorker));

        private readonly ServiceInstallLogger logger;
        private readonly Dictionary<string, string> manifestProperties;
        private readonly HandshakeRequest request;
        private readonly Timer _timer;
        private readonly int timerInterval;
        private readonly HandshakeService handshakeService;
        private readonly string backupManifest;
        private readonly object Lock = new object();
        /// <summary>
        /// Guarded by Lock together with the timer restart, so Stop cannot race a retry.
        /// </summary>
        private bool stopped;

        public event HandshakeCompleteEventHandler HandshakeComplete;

        public delegate void HandshakeCompleteEventHandler(object sender, HandshakeCompleteArgs args);

        public void Initialize()
        {
        }

        public void Start()
        {
            Log.Debug("Start");
            stopped = false;
            _timer.Start();
        }

        public void Stop()
        {
            Log.Debug("Stop");
            lock (Lock)
            {
                stopped = true;
                _timer.Enabled = false;
            }
        }

        /// <summary>
        /// Requires AgentContext.Current to be loaded, because the request is built from it here.
        /// </summary>
        public HandshakeWorker(int interval)
        {
            timerInterval = interval;
            // The first attempt happens only after one full interval, which is 30 s when called
            // from Conductor.
            _timer = new Timer(interval);
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = false;

            logger = new ServiceInstallLogger(Log);
            request = HandshakeRequest.Create(logger, AgentContext.Current.AggregatorUrls, AgentContext.Version);

            handshakeService = new HandshakeService();

            backupManifest = ManifestHelper.GetSavedManifest(AgentContext.HomeDirectory);
            var manifest = new InstallerManifest(backupManifest);
            manifestProperties = manifest.Properties;
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            var startTime = DateTime.UtcNow;
            var result = handshakeService.Handshake(logger, request, manifestProperties);
            var key = result["ServerKey"];
            if (String.IsNullOrEmpty(key))
            {
                Log.Warn("Did not receive server key, will retry.");
                var error = result["Error"];
                if (!String.IsNullOrEmpty(error))
                {
                    Log.ErrorFormat("Handshake returned error status {0}", error);
                }

                lock (Lock)
                {
                    if (!stopped)
                    {
                        // With a 30000 ms interval and an attempt that took 5 s, the next try is
                        // 25 s later. Any attempt longer than 20 s gets the 10-second floor.
                        _timer.Interval = Math.Max(10 * 1000, timerInterval - (DateTime.UtcNow - startTime).TotalMilliseconds);
                        _timer.Start();
                    }
                }

                return;
            }

            Log.Info("Received server key");

            if (HandshakeComplete != null)
            {
                // Handlers run synchronously on this timer thread, so Conductor's whole
                // OnFinishInitialization finishes before the manifest is deleted.
                HandshakeComplete(this, new HandshakeCompleteArgs
                {
                    ServerKey = key,
                });
            }

            try
            {
                // A failed delete is only logged, and the worker stops anyway.
                File.Delete(backupManifest);
            }
            catch (Exception ex)
            {
                Log.InfoFormat("Unable to delete backup manifest {0}: message = {1}", backupManifest, ex.Message);
            }

            // AutoReset is false and the timer is not re-armed here, so no further attempts
            // happen.
            Stop();
        }

    }

    /// <summary>
    /// Carries the received key to HandshakeComplete subscribers.
    /// </summary>
    public class HandshakeCompleteArgs : EventArgs
    {
        public string ServerKey { get; set; }
    }
}

/*
 * Starts and stops the agent's service hosts and background workers. Start loads the agent context
 * and registers one of two ICloudService implementations. Without a stored server key it runs a
 * handshake worker and continues in OnHandshakeComplete; with a key it goes straight to
 * OnFinishInitialization. That method prepares the context and local storage, starts the hosts,
 * resolves and initializes the workers, and then starts them. The hosts and workers lists hold
 * everything that was added, and Stop walks those lists to shut it all down. InitializeWorkers
 * must run before the starts because it assigns MetricsWorker, DiscoveryWorker and SyncWorker.
 */
using System;
using System.Collections.Generic;
using Aggregator.Agent.Context;
using Aggregator.Agent.DEM;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.InformationProviders;
using Aggregator.Agent.Plugins;
using Aggregator.Agent.Services;
using Aggregator.Agent.Workers;
using log4net;
using Microsoft.Win32;
using Log = log4net.ILog;

namespace Aggregator.Agent
{
    public class Conductor
    {
        /// <summary>
        /// These three workers are created with the Conductor, but they are only added, initialized
        /// and started when DigitalExperience is true.
        /// </summary>
        private readonly IWorker pyUpdateWorker = new PythonUpdateWorker();
        private readonly IWorker icmpNetworkCheckWorker = new IcmpNetworkWorker();
        private readonly IWorker demWorker = new DemCheckWorker();
        /// <summary>
        /// Resolved from the Unity container when the Conductor is constructed, so the container
        /// must already be set up by then.
        /// </summary>
        private readonly IWorker remoteDownloadWorker = DependencyRegistry.Resolve<CounterMeasuresRefreshPluginsWorker>();

        /// <summary>
        /// Collects every worker that has been added, including the handshake worker, so Stop can
        /// stop each one.
        /// </summary>
        private readonly List<IWorker> workers = new List<IWorker>();
        private readonly List<IServiceHost> hosts = new List<IServiceHost>();

        private static readonly Log Log = LogManager.GetLogger(typeof(Conductor));

        /// <summary>
        /// Static so that RebuildMetadata can reach it without an instance; it stays null until
        /// InitializeWorkers assigns it.
        /// </summary>
        internal static DiscoveryWorker DiscoveryWorker { get; set; }
        /// <summary>
        /// Assigned only when EnableTopWorker is set and null otherwise, which is why
        /// OnFinishInitialization checks it before starting.
        /// </summary>
        private Workers.TopMetricsWorker TopWorker;

        private Workers.HandshakeWorker handshakeWorker;

        /// <summary>
        /// Assigned only when AutoUpdate is on and IsZenvoToAgent is true; otherwise it stays null.
        /// </summary>
        private Workers.UpdateVersionWorker updateWorker;

        private MetricsWorker MetricsWorker { get; set; }

        private SyncWorker SyncWorker { get; set; }

        private static readonly object updateSyncLock = new object();

        /// <summary>
        /// Exposes the single static lock object so that other code can serialize update work on
        /// one monitor.
        /// </summary>
        public static object UpdateSynchronizer => updateSyncLock;

        public void Start()
        {
            // Limits ServicePointManager connections to TLS 1.1 and 1.2 before any cloud service
            // is created.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            Log.Debug("Loading agent context");
            AgentContext.Load(ServiceLocator.Instance.GetService<IAgentContextLoader>());

            // Load is expected to set Current; if it is still null, startup stops here with an
            // exception.
            if (AgentContext.Current == null)
            {
                throw new ApplicationException("Agent configuration could not be loaded");
            }

            if (AgentContext.IsZenvoToAgent)
            {
                ServiceLocator.Instance.AddService<ICloudService>(new AggregatorCloudServiceNet());
            }
            else
            {
                ServiceLocator.Instance.AddService<ICloudService>(new AggregatorCloudService());
            }

            // An empty or null ServerKey means the agent has not been paired yet. The handshake
            // retries every 30000 ms, and the rest of startup later runs from its completion event
            // on the timer thread.
            if (String.IsNullOrEmpty(AgentContext.Current.ServerKey))
            {
                handshakeWorker = new HandshakeWorker(30000);
                handshakeWorker.HandshakeComplete += OnHandshakeComplete;
                workers.Add(handshakeWorker);
                handshakeWorker.Start();
            }
            else
            {
                OnFinishInitialization();
            }
        }

        internal static void RebuildMetadata()
        {
            Log.Info("Rebuilding metadata on request.");
            DiscoveryWorker.MetadataResync();
        }

        private void OnHandshakeComplete(object sender, HandshakeCompleteArgs args)
        {
            // Saves the key first and then follows the same path that Start takes when a key
            // already exists.
            AgentContext.Current.SaveServerKey(args.ServerKey);

            OnFinishInitialization();
        }

        private void OnFinishInitialization()
        {
            var loader = ServiceLocator.Instance.GetService<IAgentContextLoader>();
            // Initialize uses the same loader from the ServiceLocator that Start passed to
            // AgentContext.Load.
            AgentContext.Current.Initialize(loader);

            if (AgentContext.Current.ForceThreadCulture)
            {
                Log.InfoFormat("Conductor - forcing culture.");
                // Sets the default culture for threads created after this point, so their number
                // and date formatting follows en-US.
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            }

            // Local storage and the hosts are set up before the workers, so they are ready when
            // the first worker ticks.
            LocalStorageService.Instance.Initialize();
            InitializeHosts();
            InitializeWorkers();

            Log.Debug("Starting agent worker threads");
            MetricsWorker.Start();
            DiscoveryWorker.InitialStart();
            // Calls the sync handler directly with null sender and arguments, so one sync runs
            // right away on this thread.
            SyncWorker.OnTimedSyncEvent(null, null);

            if (TopWorker != null)
            { TopWorker.Start(); }

            remoteDownloadWorker.Start();

            // Reads the same DigitalExperience flag that InitializeWorkers used, so only the
            // workers that were initialized get started.
            if (AgentContext.Current.DigitalExperience)
            {
                demWorker.Start();
                icmpNetworkCheckWorker.Start();
                pyUpdateWorker.Start();
            }

            if (updateWorker != null)
            {
                updateWorker.Start();
            }
        }

        /// <summary>
        /// Hosts are shut down first, then the workers in the order they were added. An exception
        /// from any call ends that ForEach.
        /// </summary>
        public void Stop()
        {
            hosts.ForEach(each => each.Shutdown());
            workers.ForEach(worker => worker.Stop());
        }

        /// <summary>
        /// Reads the binary ShutdownTime registry value and takes its first 8 bytes as a FILETIME,
        /// which FromFileTime converts to local time. A missing key or value, or data shorter than
        /// 8 bytes, throws.
        /// </summary>
        public static DateTime GetLastSystemShutdown()
        {
            const string registryKey = @"System\CurrentControlSet\Control\Windows";
            using (var registrykey = Registry.LocalMachine.OpenSubKey(registryKey))
            {
                var data = (byte[])registrykey.GetValue("ShutdownTime");

                long ticks64 = BitConverter.ToInt64(data, 0);
                var dt = DateTime.FromFileTime(ticks64);

                return dt;
            }
        }

        private void InitializeHosts()
        {
            hosts.Add(PatchesServiceHost.Instance);

            if (AgentContext.Current.DigitalExperience)
            {
                hosts.Add(DownloadSpeedService.Instance);
                // IcmpNetworkService is wrapped in a BasicServiceHost, while the other entries
                // here are added as hosts directly.
                hosts.Add(new BasicServiceHost(IcmpNetworkService.Instance));
                hosts.Add(TracerouteService.Instance);

                var bridgeService = new PythonBridgeService();
                // The same bridge instance is published through the ServiceLocator and also
                // started and shut down as a host.
                ServiceLocator.Instance.AddService<IPythonBridge>(bridgeService);
                hosts.Add(bridgeService);
            }

            // Every host is started only after the list is complete, so the optional hosts start
            // together with PatchesServiceHost.
            hosts.ForEach(each => each.Start());
        }

        private void InitializeWorkers()
        {
            Log.Debug("Loading agent worker threads");
            MetricsWorker = DependencyRegistry.Resolve<MetricsWorker>();
            workers.Add(MetricsWorker);

            DiscoveryWorker = DependencyRegistry.Resolve<DiscoveryWorker>();
            workers.Add(DiscoveryWorker);

            SyncWorker = DependencyRegistry.Resolve<SyncWorker>();
            workers.Add(SyncWorker);

            if (AgentContext.Current.EnableTopWorker)
            {
                TopWorker = DependencyRegistry.Resolve<TopMetricsWorker>();
                workers.Add(TopWorker);
            }

            // remoteDownloadWorker is always added, whatever the flags say.
            workers.Add(remoteDownloadWorker);

            if (AgentContext.Current.DigitalExperience)
            {
                workers.Add(demWorker);
                workers.Add(pyUpdateWorker);
                workers.Add(icmpNetworkCheckWorker);
            }

            if (AgentContext.Current.AutoUpdate && AgentContext.IsZenvoToAgent)
            {
                // Assigns the field inside Add, so updateWorker is non-null exactly when it is in
                // the list.
                workers.Add(updateWorker = new UpdateVersionWorker());
            }

            // Each worker is initialized before any Start call. For AbstractTimerWorker subclasses
            // this is where the timer is created.
            workers.ForEach(each => each.Initialize());
        }

    }
}

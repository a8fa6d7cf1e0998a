using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Aggregator.Agent.Core;
using Aggregator.Agent.DEM;
using Aggregator.Agent.Metrics;
using Aggregator.Agent.Services;
using Aggregator.Agent.Utilities;
using Aggregator.Agent.Workers;
using log4net;
using Microsoft.Win32;

namespace Aggregator.Agent.Context
{
    /// <summary>
    /// Process-wide agent state. Current is set only by Load, and static members such as
    /// IsZenvoToAgent read it, so they throw until Load has run. The config-backed properties read
    /// Config on every access and are never cached.
    /// </summary>
    public class AgentContext
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AgentContext));

        public const string CustomMetricPluginTextkey = "custom";


        public static AgentContext Current { get; private set; }

        public static string Product => typeof(AgentContext).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;

        public static string Version => typeof(AgentContext).Assembly.GetName().Version.ToString();

        public static string HomeDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public static string CacheDirectory => Path.Combine(HomeDirectory, "cache");

        public static string CMPowerShellPluginsDirectoryPath => Path.Combine(HomeDirectory, "plugins");

        public static bool IsZenvoToAgent => Current.Config.Value("IsZenvoToAgent", false);

        public static void Load(IAgentContextLoader loader)
        {
            // Current becomes whatever the loader returns, which need not be the instance passed
            // in.
            Current = loader.Load(new AgentContext());
        }

        public AgentConfig Config { get; internal set; }

        public string ServerKey { get; internal set; }

        public List<PluginResource> PluginResources { get; internal set; } = new List<PluginResource>();

        public List<PluginResourceSchedule> PluginResourceSchedules { get; internal set; } = new List<PluginResourceSchedule>();

        public DateTime PauseSyncTill { get; set; }

        public DateTime SyncSingleAnalyzerResultTill { get; set; }

        public List<string> AggregatorUrls => Config.Value("AggregatorUrls", new List<string>());
        public bool ValidateAggregatorCertificate => Config.Value("ValidateAggregatorCertificate", true);
        public List<string> SecureHosts => Config.Value("SecureHosts", new List<string>());
        public int AggregatorTimeout => Config.Value("AggregatorTimeout", 30000);
        public bool ForceThreadCulture => Config.Value("ForceThreadCulture", false);
        public bool DigitalExperience => Config.Value("DigitalExperience", false);
        public bool EnableTopWorker => Config.Value("EnableTopWorker", false);
        public int TopWorkerSampleTime => Config.Value("TopWorkerSampleTime", 60000);
        public bool AutoUpdate => Config.Value("AutoUpdate", false);
        public bool EnableAlertCheckDelay => Config.Value("EnableAlertCheckDelay", true);
        public int CounterCleanupWindow => Config.Value("CounterCleanupWindow", 600);
        public bool ReadAppPoolFromPowershell => Config.Value("ReadAppPoolFromPowershell", false);
        public DownloadSpeedServiceMode DownloadSpeedMode => Config.Value("DownloadSpeedMode", DownloadSpeedServiceMode.Off);
        public DownloadSpeedProfile DownloadProfile => Config.Value("DownloadProfile", DownloadSpeedProfile.Broadband);
        public List<string> SpeedtestBlacklist => Config.Value("SpeedtestBlacklist", new List<string>());
        public bool EnableCounterMeasures => Config.Value("EnableCounterMeasures", false);
        public int CounterMeasuresRefreshPluginInterval => Config.Value("CounterMeasuresRefreshPluginInterval", 0);
        public string CounterMeasuresRemotePlugins => Config.Value("CounterMeasuresRemotePlugins", string.Empty);
        public int MetricsInterval => Config.Value("MetricsInterval", 60000);
        public int DiscoveryInterval => Config.Value("DiscoveryInterval", 3600000);
        public int SyncInterval => Config.Value("SyncInterval", 60000);
        /// <summary>
        /// Each read opens the 64-bit HKLM product key again. A missing key or value gives the
        /// default: 0, null or false. Convert accepts the value whether it was stored as a DWORD
        /// (int) or a QWORD (long).
        /// </summary>
        public long InstallTime => Convert.ToInt64(ReadProductValue("InstallTime", 0L));
        public string InstallMethod => (string)ReadProductValue("InstallMethod", null);
        public bool UsedManifest => Convert.ToInt32(ReadProductValue("UsedManifest", 0)) != 0;

        public IDictionary<string, string> GetConfigSection(string name)
        {
            return Config.Value(name, new Dictionary<string, string>());
        }

        public PluginResource GetPluginResource(PluginResourceSchedule schedule)
        {
            // Null when no resource has the schedule's text key; with duplicates the first in the
            // list wins.
            return PluginResources.FirstOrDefault(each => each.TextKey == schedule.PluginResourceTextKey);
        }

        public void SaveServerKey(string serverKey)
        {
            // CreateSubKey creates the key if it is absent; writing under HKLM needs administrator
            // rights. The registry is written first, so if SetValue throws, ServerKey keeps its
            // old value.
            using (var key = OpenProductKey(true))
            {
                key.SetValue("ServerKey", serverKey);
            }
            ServerKey = serverKey;
            Log.InfoFormat("Saved server key under HKLM\\SOFTWARE\\{0}", Product.Classify());
        }

        internal static RegistryKey OpenProductKey(bool writable)
        {
            // Registry64 makes a 32-bit process use the same key as 64-bit tools instead of the
            // WOW6432Node copy.
            var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            var path = "SOFTWARE\\" + Product.Classify();
            // A read-only open gives null when the key does not exist; callers must handle that.
            return writable ? baseKey.CreateSubKey(path) : baseKey.OpenSubKey(path);
        }

        private static object ReadProductValue(string name, object defaultValue)
        {
            using (var key = OpenProductKey(false))
            {
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
            }
        }

        /// <summary>
        /// The loader runs first, so the schedule request uses the ServerKey and settings it
        /// leaves. If schedules are null, the previous schedules stay and the ICMP and monitor
        /// services are not initialized.
        /// </summary>
        public void Initialize(IAgentContextLoader loader)
        {
            loader.LoadFromCloudOnDiscovery(this);

            var schedules = ServiceLocator.Instance.GetService<ICloudService>().GetSchedules(ServerKey);
            if (schedules == null)
            {
                Log.Warn("Could not retrieve schedules from cloud; they will come with the next sync");
                return;
            }
            // A missing list becomes empty so that callers can enumerate it without a null check.
            PluginResourceSchedules = schedules.ResourceSchedules ?? new List<PluginResourceSchedule>();
            IcmpNetworkService.Instance.Initialize(schedules.IcmpNetworkSchedules);
            MonitorScheduleManager.Instance.Initialize(schedules.MonitorSchedules);
        }

        public void QueueTopAverageResult(TopAverageResult result)
        {
            TopAverageResults.Enqueue(result);
        }

        /// <summary>
        /// Concurrent because workers enqueue from their timer threads while SyncWorker drains on
        /// its own.
        /// </summary>
        internal ConcurrentQueue<TopAverageResult> TopAverageResults { get; } = new ConcurrentQueue<TopAverageResult>();

        internal ConcurrentQueue<AnalyzerResult> AnalyzerResults { get; } = new ConcurrentQueue<AnalyzerResult>();

        /// <summary>
        /// SyncWorker takes this and sets it back to null after each sync; null means nothing new
        /// since then.
        /// </summary>
        internal Dictionary<string, Dictionary<string, object>> DiscoveryResults { get; set; }
    }
}

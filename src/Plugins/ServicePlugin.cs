/*
 * Measures Windows services: either whether a named service is running, or a Process performance
 * counter for the service's process. The constructor registers the plugin for worker
 * notifications. Each Start event of the Collection worker replaces the snapshots of running
 * services and of all processes. CollectMetric reads only these snapshots, so a Start event must
 * arrive before it is called. Discover lists service metadata for the resource's category under
 * the key "options". The category decides whether the schedule's option is matched against service
 * names or display names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Aggregator.Agent.Core;
using Aggregator.Agent.InformationProviders;
using Aggregator.Agent.Services;
using log4net;
using Newtonsoft.Json;

namespace Aggregator.Agent.Plugins
{
    public class ServicePlugin : IWorkerObserver, Core.Plugins.IPlugin
    {
        private static readonly ILog MetricsLog = LogManager.GetLogger("MetricLogger");
        private static readonly ILog DiscoveryLog = LogManager.GetLogger("DiscoveryLogger");
        private IWindowsServicesInformationProvider _servicesInformationProvider;
        private const string StatusResource = "running_status";
        /// <summary>
        /// Both snapshots are replaced whole, never edited. They are volatile so a reader on
        /// another thread sees the most recent reference.
        /// </summary>
        private volatile List<ServiceInfoQuery> runningServices;
        private volatile System.Diagnostics.Process[] processList;

        public Worker Assigned { get; set; }

        public void OnWorkEvent(WorkerEventArgs args)
        {
            // Other workers and other states are ignored, so the snapshots refresh only when a
            // collection run starts.
            if (WorkerStateNotification.Start == args.State && Worker.Collection == args.Worker)
            {
                runningServices = _servicesInformationProvider.GetRunningServices();
                processList = System.Diagnostics.Process.GetProcesses();
                MetricsLog.DebugFormat("ServicePlugin - refreshed running services (count -> {0})", runningServices.Count);
            }
        }

        public ServicePlugin()
        {
            // Construction fails with ArgumentNullException when no services provider is
            // registered with the locator.
            var servicesInformationProvider = ServiceLocator.Instance.GetService<IWindowsServicesInformationProvider>();

            if (servicesInformationProvider == null)
                throw new ArgumentNullException("servicesInformationProvider");

            _servicesInformationProvider = servicesInformationProvider;

            Assigned = Worker.Collection;
            ServiceLocator.Instance.GetService<IWorkerNotificationService>().Register(this);
        }

        public Dictionary<string, object> Discover(PluginResource pluginResource)
        {
            DiscoveryLog.Debug("Performing 'ServicePlugin' Discovery");

            if (DiscoveryLog.IsDebugEnabled)
            {
                DiscoveryLog.Debug(JsonConvert.SerializeObject(pluginResource));
            }

            var config = new Dictionary<string,object>();
            var option = ConvertFrom(pluginResource, DiscoveryLog);
            // Categories other than the two recognised by ConvertFrom make discovery throw.
            if (option == ServiceNameType.None)
            {
                DiscoveryLog.ErrorFormat("ServicePlugin - unrecognized pluginReource category {0}", pluginResource.Category);
                throw new Exception("Unrecognized service type");
            }

            var serviceOptions = _servicesInformationProvider.GetServicesMetadata(option);
            // An empty metadata set is treated like null and ends discovery with an exception.
            if (serviceOptions == null || !serviceOptions.Any())
            {
                DiscoveryLog.Error("ServicePlugin Discover - could not find service information.");
                throw new Exception("_servicesInformationProvider returned null");
            }

            config.Add("options", serviceOptions.ToArray());
            if (DiscoveryLog.IsDebugEnabled)
            {
                DiscoveryLog.Debug("options: "+JsonConvert.SerializeObject(config["options"]));
            }

            return config;
        }

        public Dictionary<string, string> GetConfig(PluginResource pluginResource)
        {
            return new Dictionary<string, string>();
        }

        public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
        {
            var option = schedule.Option;
            // The option names the service; without it there is nothing to match.
            if (string.IsNullOrEmpty(option))
            {
                MetricsLog.ErrorFormat("ServicePlugin collect metric: option argument is not a service name category {0} label {1}", pluginResource.Category, pluginResource.Label);
                throw new ArgumentException("Option argument is null");
            }

            var type = ConvertFrom(pluginResource, MetricsLog);
            if (type == ServiceNameType.None)
            {
                MetricsLog.ErrorFormat("ServicePlugin - unrecognized pluginReource category {0}", pluginResource.Category);
                return null;
            }

            // The search first uses the naming the category implies, then the other one. An option
            // holding a display name therefore still matches under the "Windows Service" category,
            // and vice versa.
            var serviceQuery = runningServices.Find(each=>each.Match(type, option));
            if (serviceQuery == null)
            {
                MetricsLog.WarnFormat("ServicePlugin did not locate service '{0}' for type {1}", option, type);
                var newSearch = type == ServiceNameType.Service ? ServiceNameType.Display : ServiceNameType.Service;
                serviceQuery = runningServices.Find(each=>each.Match(newSearch, option));
                if (serviceQuery == null)
                {
                    MetricsLog.WarnFormat("ServicePlugin did not locate service '{0}' for type {1}; service not found.", option, newSearch);
                    return null;
                }
            }
            MetricsLog.DebugFormat("ServicePlugin located service '{0}' for type {1} -> {2}", option, type, serviceQuery.ToString());
            // A stopped service reports 0. For the running_status resource, every other status,
            // not only Running, reports 1.
            if (ServiceControllerStatus.Stopped == serviceQuery.Status)
            {
                return 0;
            }
            if (pluginResource.ResourceTextKey == StatusResource)
                return 1;

            // Other resources read the counter named by the resource Label from the Process
            // category, for the service's process.
            MetricsLog.DebugFormat("ServicePlugin - attempt to find service name {0} pid {1}", serviceQuery.Name, serviceQuery.ProcessId);
            try
            {
                // No process snapshot exists until the Collection worker has started once.
                if (processList == null)
                {
                    MetricsLog.Error("ServicePlugin - unable to obtain process list");
                    return null;
                }
                // The pid comes from the service snapshot and the process from the process
                // snapshot, both taken at the same Start event.
                var process = Array.Find(processList, each => each.Id == serviceQuery.ProcessId);
                if (process == null)
                {
                    MetricsLog.WarnFormat("ServicePlugin - unable to locate process for service {0} (pid={1})", serviceQuery.Name, serviceQuery.ProcessId);
                    return null;
                }
                // Process counter instances are named by executable, with same-named processes
                // told apart. The code therefore looks up the instance whose ID Process value
                // equals the pid, and falls back to the plain process name when none matches.
                var instance = new PerformanceCounterCategory("Process").ReadCategory()["ID Process"].Values.Cast<InstanceData>()
                    .FirstOrDefault(each => each.RawValue == process.Id)?.InstanceName ?? process.ProcessName;
                var perfCounterOptions = new PerfCounterOptions("Process", pluginResource.Label, schedule, PerfCacheFlags.WaitIfNew, instance);
                return PerfCounterCache.Instance.ReadNextValue(ref perfCounterOptions);
            }
            catch (Exception e)
            {
                // Any failure while reading counters is logged and becomes a null reading instead
                // of an exception.
                MetricsLog.ErrorFormat("ServicePlugin caught an exception trying to read process {0} pid {1} - message: {2}", serviceQuery.Name, serviceQuery.ProcessId, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Maps the two known category strings to a naming type; any other category, compared
        /// case-sensitively, gives None.
        /// </summary>
        private ServiceNameType ConvertFrom(PluginResource resource, ILog log)
        {
            var type = ServiceNameType.None;
            switch (resource.Category)
            {
                case "Windows Service Display Name":
                    type = ServiceNameType.Display;
                    break;
                case "Windows Service":
                    type = ServiceNameType.Service;
                    break;
            }
            log.DebugFormat("ServicePlugin convert category {0} -> {1}", resource.Category, type);
            return type;
        }
    }
}

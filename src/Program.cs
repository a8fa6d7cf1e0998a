/*
 * Entry point that fills the ServiceLocator and the Unity container, then runs Conductor as a
 * Windows service through Topshelf. Registration has to come first because the Conductor
 * constructor resolves a worker from the container. The start callback queues conductor.Start on
 * the thread pool. The stop callback broadcasts a shutdown notification and then stops the
 * conductor. Exceptions from HostFactory.Run are logged, and a TimeoutException is ignored.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Aggregator.Agent.Commands;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.DEM;
using Aggregator.Agent.InformationProviders;
using Aggregator.Agent.Metrics;
using Aggregator.Agent.Plugins;
using Aggregator.Agent.Services;
using log4net;
using Unity;
using Topshelf;
using Log = log4net.ILog;

[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config", Watch = true)]

namespace Aggregator.Agent
{
    static class Program
    {
        private static readonly Log Log = LogManager.GetLogger(typeof(Program));
        static void Main()
        {
            InitializeRegistry();

            try
            {
                HostFactory.Run(x =>
                {
                    x.Service<Conductor>(s =>
                    {
                        // The Conductor is built by Unity, so its field initializers run inside
                        // this callback.
                        s.ConstructUsing(n=>DependencyRegistry.Resolve<Conductor>());
                        s.WhenStarted(conductor =>
                        {
                            try
                            {
                                // Start runs on a pool thread, so the service start callback
                                // returns without waiting for context loading or a handshake that
                                // may retry for a long time.
                                ThreadPool.QueueUserWorkItem(_o =>
                                {
                                    Log.InfoFormat("Start {0} Version {1}",AgentContext.Product, AgentContext.Version);
                                    conductor.Start();
                                });
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex);
                                throw;
                            }
                        });

                        s.WhenStopped(conductor =>
                        {
                            Log.InfoFormat("Stopping {0} Service",AgentContext.Product);

                            try
                            {
                                // Listeners are notified of the shutdown before the hosts and
                                // workers are stopped. Any exception is logged and rethrown to
                                // Topshelf.
                                ServiceLocator.Instance.GetService<IAgentNotificationService>().Broadcast(new AgentNotificationArgs(AgentState.Shutdown));
                                conductor.Stop();
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex);
                                throw;
                            }
                        });

                        // Intentionally empty. EnableShutdown below lets system-shutdown notices
                        // reach this no-op handler.
                        s.WhenShutdown(conductor =>
                        { });

                    });
                    // Makes the service depend on the Windows Management Instrumentation service.
                    x.DependsOn("Winmgmt");

                    var assembly = Assembly.GetExecutingAssembly();
                    // Display name, service name and description come from assembly attributes, so
                    // each attribute must be present, because FirstOrDefault would return null.
                    x.SetDisplayName(assembly.GetCustomAttributes<AssemblyTitleAttribute>().FirstOrDefault().Title);
                    x.SetServiceName(assembly.GetCustomAttributes<AssemblyProductAttribute>().FirstOrDefault().Product);
                    x.SetDescription(assembly.GetCustomAttributes<AssemblyDescriptionAttribute>().FirstOrDefault().Description);
                    x.StartAutomaticallyDelayed();
                    x.RunAsLocalSystem();
                    // In Topshelf the first and second restarts wait 3 and 5 minutes. OnCrashOnly
                    // applies the recovery actions only to crashes, and the failure count resets
                    // after 1 day.
                    x.EnableServiceRecovery(serviceRecoveryConfigurator =>
                    {
                        serviceRecoveryConfigurator.RestartService(3);
                        serviceRecoveryConfigurator.RestartService(5);
                        serviceRecoveryConfigurator.OnCrashOnly();
                        serviceRecoveryConfigurator.SetResetPeriod(1);
                    });
                    x.EnableShutdown();
                });
            }
            catch (TimeoutException)
            {
                // The following exceptions will be treated as success.
            }
            catch (Exception ex)
            {
                // Only the message is logged, and Main then returns normally.
                Log.Error("Host Factory Exception : " + ex.Message);
            }
        }

        private static void InitializeRegistry()
        {
            Log.Debug("Initializing registry");

            // ServiceLocator entries are single shared instances that stay fixed for the whole
            // process.
            ServiceLocator.Instance.AddService<IWorkerNotificationService>(new BasicWorkerNotificationService());
            ServiceLocator.Instance.AddService<IAgentNotificationService>(new AgentNotificationService());
            ServiceLocator.Instance.AddService<ICommandFactory>(new SimpleCommandFactory());
            ServiceLocator.Instance.AddService<IAnalyzer>(new Analyzer());
            ServiceLocator.Instance.AddService<IAgentContextLoader>(new DefaultAgentContextLoader());

            var windowsServicesInformationProvider = new WindowsServicesInformationProvider();
            ServiceLocator.Instance.AddService<IWindowsServicesInformationProvider>(windowsServicesInformationProvider);
            // The same WindowsServicesInformationProvider instance is passed to the SQL Server
            // provider.
            ServiceLocator.Instance.AddService<ISQLServerInformationProvider>(new SQLServerInformationProvider(windowsServicesInformationProvider));
            ServiceLocator.Instance.AddService<IIcmpNetworkService>(IcmpNetworkService.Instance);
            ServiceLocator.Instance.AddService<IAgentUpdateService>(new AgentUpdateService());

            // Each plugin is registered under a string key, and PowerShellPlugin's key comes from
            // an AgentContext constant. Registrations without a lifetime use Unity's default,
            // which creates a new instance on every resolve, while the factory is a singleton.
            DependencyRegistry.Container.RegisterSingleton<IPluginFactory, SimplePluginFactory>();
            DependencyRegistry.Container.RegisterType<IPlugin, PerformanceMonitorPlugin>("perfmon");
            DependencyRegistry.Container.RegisterType<IPlugin, FilePlugin>("files");
            DependencyRegistry.Container.RegisterType<IPlugin, TCPPlugin>("tcp");
            DependencyRegistry.Container.RegisterType<IPlugin, ServicePlugin>("windows_service");
            DependencyRegistry.Container.RegisterType<IPlugin, PatchPlugin>("patches");
            DependencyRegistry.Container.RegisterType<IPlugin, NTPPlugin>("ntp");
            DependencyRegistry.Container.RegisterType<IPlugin, ProcessPlugin>("process");
            DependencyRegistry.Container.RegisterType<IPlugin, TomcatPlugin>("tomcat");
            DependencyRegistry.Container.RegisterType<IPlugin, TomcatJmxPlugin>("tomcat_jmx");
            DependencyRegistry.Container.RegisterType<IPlugin, UsersPlugin>("users");
            DependencyRegistry.Container.RegisterType<IPlugin, JMXPlugin>("jmx");
            DependencyRegistry.Container.RegisterType<IPlugin, EventLogPlugin>("event_log");
            DependencyRegistry.Container.RegisterType<IPlugin, PowerShellPlugin>(AgentContext.CustomMetricPluginTextkey);
            DependencyRegistry.Container.RegisterType<IPlugin, WindowsFileLog>("windows_file_log");
            DependencyRegistry.Container.RegisterType<IPlugin, SQLServerPlugin>("sqlserver");
            DependencyRegistry.Container.RegisterType<IPlugin, DemPlugin>("dem");
        }

    }
}

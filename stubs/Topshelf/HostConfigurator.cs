// Stand-in for the Topshelf package (not served here): the host configuration. The Windows-service-only settings
// (dependencies, start mode, account, recovery, shutdown) are accepted and logged; a console run has no use for them.
using System;

namespace Topshelf
{
    public sealed class HostConfigurator
    {
        internal HostSettings Settings { get; } = new HostSettings();
        private Func<HostSettings, Action> start;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            start = service.Start;
        }

        internal Action Start()
        {
            return start(Settings);
        }

        public void SetDisplayName(string name) => Settings.DisplayName = name;
        public void SetServiceName(string name) => Settings.ServiceName = name;
        public void SetDescription(string description) => Settings.Description = description;

        public void DependsOn(string serviceName) => Accepted("depends on service " + serviceName);
        public void StartAutomaticallyDelayed() => Accepted("start automatically (delayed)");
        public void RunAsLocalSystem() => Accepted("run as LocalSystem");
        public void EnableShutdown() => Accepted("stop on system shutdown");

        /// <summary>
        /// Topshelf applies these recovery actions to the installed Windows service; this stub only
        /// prints their text.
        /// </summary>
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            var recovery = new ServiceRecoveryConfigurator();
            configure(recovery);
            Accepted("service recovery: " + recovery);
        }

        internal static void Accepted(string setting) => Console.WriteLine("Topshelf: Windows service setting accepted: {0}", setting);
    }

    public sealed class HostSettings
    {
        public string ServiceName { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
    }

    public sealed class ServiceRecoveryConfigurator
    {
        private string actions = "";

        public void RestartService(int delayInMinutes) => actions += string.Format("restart after {0} min; ", delayInMinutes);
        public void OnCrashOnly() => actions += "on crash only; ";
        public void SetResetPeriod(int days) => actions += string.Format("reset failure count after {0} day(s)", days);

        public override string ToString() => actions;
    }
}

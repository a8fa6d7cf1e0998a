// Stand-in for the Topshelf package (not served here): how the service instance is built, started and stopped.
using System;

namespace Topshelf
{
    public sealed class ServiceConfigurator<T> where T : class
    {
        private Func<HostSettings, T> factory;
        private Action<T> started;
        private Action<T> stopped;

        public void ConstructUsing(Func<HostSettings, T> serviceFactory) => factory = serviceFactory;
        public void WhenStarted(Action<T> start) => started = start;
        public void WhenStopped(Action<T> stop) => stopped = stop;
        public void WhenShutdown(Action<T> shutdown) => HostConfigurator.Accepted("on system shutdown: the WhenShutdown action");

        internal Action Start(HostSettings settings)
        {
            var service = factory(settings);
            started(service);
            return () => stopped(service);
        }
    }
}

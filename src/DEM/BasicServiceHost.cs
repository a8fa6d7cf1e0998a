/*
 * Wraps an ICMP network service as a service host. Start and Shutdown always log, and they are
 * passed on only when the wrapped service also implements IServiceHost; otherwise the calls just
 * log.
 */
using Aggregator.Agent.Core.ComponentModel;
using log4net;

namespace Aggregator.Agent.DEM
{
    internal sealed class BasicServiceHost : IServiceHost
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BasicServiceHost));

        private readonly IIcmpNetworkService service;

        internal BasicServiceHost(IIcmpNetworkService service)
        {
            this.service = service;
        }

        public void Start()
        {
            Log.InfoFormat("Starting {0}", service.GetType().Name);
            (service as IServiceHost)?.Start();
        }

        public void Shutdown()
        {
            Log.InfoFormat("Shutting down {0}", service.GetType().Name);
            (service as IServiceHost)?.Shutdown();
        }
    }
}

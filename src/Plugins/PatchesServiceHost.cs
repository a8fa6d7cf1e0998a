/*
 * Refreshes patch information on a background thread. Start reads the interval from config and
 * launches a loop that calls PatchesService.Instance.Update, then waits on the stop token for the
 * interval before repeating. Shutdown cancels the token, which wakes the wait at once and ends the
 * loop.
 */
using System;
using System.Threading;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.ComponentModel;
using log4net;

namespace Aggregator.Agent.Plugins
{
    internal sealed class PatchesServiceHost : IServiceHost
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PatchesServiceHost));

        private static readonly PatchesServiceHost instance = new PatchesServiceHost();

        internal static PatchesServiceHost Instance => instance;

        private CancellationTokenSource stop;

        private PatchesServiceHost() { }

        public void Start()
        {
            stop = new CancellationTokenSource();
            var token = stop.Token;
            // Interval in milliseconds; 3600000 (one hour) when the config lacks the key.
            var period = AgentContext.Current.Config.Value("PatchesUpdateInterval", 3600000);
            new Thread(() => Run(token, period)) { IsBackground = true, Name = "patches" }.Start();
        }

        public void Shutdown()
        {
            stop?.Cancel();
        }

        private void Run(CancellationToken token, int period)
        {
            Log.InfoFormat("Start; patches update every {0} ms", period);
            // A do/while loop, so the first update runs immediately at start rather than after one
            // interval.
            do
            {
                try
                {
                    PatchesService.Instance.Update();
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed so one failed update does not stop later
                    // ones.
                    Log.ErrorFormat("Patches update caught an exception: {0}", ex.Message);
                }
            }
            while (!token.WaitHandle.WaitOne(period));
            Log.Info("Shutdown");
        }
    }
}

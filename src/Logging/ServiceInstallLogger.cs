/*
 * Adapts the installer's abstract logging hooks to a log4net logger supplied at construction,
 * writing every message, plain or formatted, at Info level.
 */
using log4net;

namespace Aggregator.Agent.Logging
{
    public sealed class ServiceInstallLogger : Aggregator.Agent.Core.Installer.AbstractInstallLog
    {
        private readonly ILog theLog;
        public override void Log(string msg)
        {
            theLog.Info(msg);
        }


        public override void Log(string fmt, params System.Object[] stuff)
        {
            theLog.InfoFormat(fmt, stuff);
        }

        public ServiceInstallLogger(ILog log)
        {
            theLog = log;
        }
    }
}

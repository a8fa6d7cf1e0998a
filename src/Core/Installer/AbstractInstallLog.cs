/*
 * A log sink for installer code that takes either a plain message or a format string with
 * arguments.
 */
namespace Aggregator.Agent.Core.Installer
{
    public abstract class AbstractInstallLog
    {
        public abstract void Log(string msg);

        public abstract void Log(string fmt, params object[] args);
    }
}

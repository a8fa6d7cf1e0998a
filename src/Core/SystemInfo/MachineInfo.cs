/*
 * Singleton that reports the local machine's host name through the DNS class.
 */
using System.Net;

namespace Aggregator.Agent.Core.SystemInfo
{
    internal sealed class MachineInfo
    {
        private static readonly MachineInfo instance = new MachineInfo();

        internal static MachineInfo Instance => instance;

        internal string GetHostName()
        {
            return Dns.GetHostName();
        }
    }
}

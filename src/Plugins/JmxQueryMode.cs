using System.Security.Cryptography;
using Aggregator.Agent.Core.Extensions;
using log4net;

namespace Aggregator.Agent.Plugins
{
    internal enum JmxQueryMode
    {
        /// <summary>
        /// None is declared first, so default(JmxQueryMode) is None.
        /// </summary>
        None,
        Server,
        Jvm
    }
}

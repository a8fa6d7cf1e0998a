using System.Collections.Concurrent;
using System.Collections.Generic;
using log4net;

namespace Aggregator.Agent.DEM
{
    /// <summary>
    /// Also an IServiceHost, so implementers take on that interface's members too.
    /// </summary>
    internal interface IPythonBridge : Aggregator.Agent.Core.ComponentModel.IServiceHost
    {
        string Check(IEnumerable<Core.MonitorSchedule> schedules);
        void Update();
        IEnumerable<System.Tuple<string, System.Version>> Components { get; }
    }
}

/*
 * Base for check plugins, each naming its service class and text key and producing a CheckResult
 * per schedule; CacheKeyAttribute marks the lookup-key property.
 */
using System;
using Aggregator.Agent.Core;

namespace Aggregator.Agent.DEM.Plugins
{
    public abstract class AbstractPlugin
    {
        public abstract string ServiceClass { get; }
        public abstract string Textkey { get; }
        abstract internal CheckResult Collect(MonitorSchedule schedule);
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = false)]
    public class CacheKeyAttribute : Attribute
    {
    }
}

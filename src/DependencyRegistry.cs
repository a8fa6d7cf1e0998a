/*
 * Keeps one process-wide Unity container, created in the static constructor, behind small resolve
 * helpers. Program registers the plugin factory and named plugins into Container, and Conductor
 * resolves its workers through Resolve.
 */
using System.Collections.Generic;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.InformationProviders;
using Aggregator.Agent.Plugins;
using Unity;

namespace Aggregator.Agent
{
    public static class DependencyRegistry
    {
        static DependencyRegistry() { Container = new UnityContainer(); }
        public static IUnityContainer Container; 

        public static T Resolve<T>(string name = null)
        {
            // A null or empty name falls through to the unnamed, default resolution.
            if (!string.IsNullOrEmpty(name)) return Container.Resolve<T>(name);
            return Container.Resolve<T>();
        }

        public static IEnumerable<T> ResolveAll<T>()
        {
            return Container.ResolveAll<T>();
        }

    }
}

using System;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using log4net;

namespace Aggregator.Agent.Plugins
{
    public class SimplePluginFactory : IPluginFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SimplePluginFactory));

        public IPlugin Create(string name)
        {
            try
            {
                return DependencyRegistry.Resolve<IPlugin>(name);
            }catch (Exception e)
            {
                Log.Error(e);
            }
            return null;
        }
    }
}

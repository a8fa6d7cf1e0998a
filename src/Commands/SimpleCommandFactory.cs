/*
 * Command factory that hands its own assembly to the inherited DiscoverItems when constructed,
 * then resolves command names through the inherited GetCommand.
 */
using Aggregator.Agent.Core.Commands;
using Aggregator.Agent.DEM.Plugins;
using System.Reflection;

namespace Aggregator.Agent.Commands
{
    public interface ICommandFactory
    {
        ICommand Create(string name);
    }

    public class SimpleCommandFactory : GenericCachingFactory<ICommand>, ICommandFactory
    {
        /// <summary>
        /// Being internal, this constructor lets only code in this assembly create the factory.
        /// </summary>
        internal SimpleCommandFactory()
        {
            DiscoverItems(typeof (SimpleCommandFactory).Assembly);
        }

        public ICommand Create(string name)
        {
            return GetCommand(name);
        }
    }
}

/*
 * A named command that turns an optional string argument into a string result.
 */
namespace Aggregator.Agent.Core.Commands
{
    public interface ICommand
    {
        string Name { get; }
        string Process(string commandArg = null);
    }
}

namespace Aggregator.Agent.Context
{
    /// <summary>
    /// Loads the agent context.
    /// </summary>
    public interface IAgentContextLoader
    {
        AgentContext Load(AgentContext context);
        /// <summary>
        /// A separate entry point from Load, for loading from the cloud on discovery.
        /// </summary>
        AgentContext LoadFromCloudOnDiscovery(AgentContext context);
    }
}

/*
 * Agent lifecycle states, startup and shutdown, with None as zero.
 */
namespace Aggregator.Agent.Services
{
    public enum AgentState
    {
        None = 0,
        Startup,
        Shutdown
    }
}

/*
 * Callback contract for objects that receive agent notification arguments.
 */
namespace Aggregator.Agent.Services
{
    public interface IAgentNotificationObserver
    {
        void OnNotify(AgentNotificationArgs args);
    }
}

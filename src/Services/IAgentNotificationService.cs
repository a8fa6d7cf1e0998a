/*
 * Contract pairing observer registration with broadcasting of agent notification arguments.
 */
namespace Aggregator.Agent.Services
{
    public interface IAgentNotificationService
    {
        void Register(IAgentNotificationObserver o);
        void Broadcast(AgentNotificationArgs args);
    }
}

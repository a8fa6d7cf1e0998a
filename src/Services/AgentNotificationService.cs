/*
 * Delivers each AgentNotificationArgs to every registered observer in registration order. Register
 * and Broadcast share one lock, so observers are called while that lock is held, and registration
 * waits for any broadcast that is running.
 */
namespace Aggregator.Agent.Services
{
    using System.Collections.Generic;

    internal sealed class AgentNotificationService : IAgentNotificationService
    {
        private readonly List<IAgentNotificationObserver> observers = new List<IAgentNotificationObserver>();
        private readonly object Lock = new object();

        public AgentNotificationService()
        {
        }

        public void Broadcast(AgentNotificationArgs args)
        {
            lock (this.Lock)
            {
                this.observers.ForEach(each => each.OnNotify(args));
            }
        }

        public void Register(IAgentNotificationObserver o)
        {
            lock (this.Lock)
            {
                this.observers.Add(o);
            }
        }
    }
}

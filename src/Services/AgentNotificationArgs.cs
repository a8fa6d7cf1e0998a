/*
 * Event data that reports the agent's new state to notification subscribers.
 */
using System;

namespace Aggregator.Agent.Services
{
    public class AgentNotificationArgs : EventArgs
    {
        public AgentNotificationArgs(AgentState newState)
        {
            State = newState;
        }

        public AgentState State { get; private set; }
    }
}

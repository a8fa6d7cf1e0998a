/*
 * Runs an agent update and reports its outcome as an AgentUpdateStatus. UpdateInProgress tells
 * callers whether an update is already running.
 */
namespace Aggregator.Agent.Core.ComponentModel
{
    public interface IAgentUpdateService
    {
        AgentUpdateStatus Update();
        bool UpdateInProgress { get; }
    }

    public enum AgentUpdateStatus
    {
        NotApplicable,
        InProgress,
        Success,
        DownloadFailed,
        InstallFailed,
        NoUpdate,
        InsufficientSpace,
        UpdateTimeout
    }
}

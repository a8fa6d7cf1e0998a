/*
 * Contract for the agent's calls to the cloud. Most calls take a server key. It covers fetching
 * base config, schedules and update info, syncing, uploading a log file and sending countermeasure
 * results.
 */
using System.Collections.Generic;
using Aggregator.Agent.Core.ComponentModel;

namespace Aggregator.Agent.Services
{
    public interface ICloudService
    {
        BaseConfigResponse GetBaseConfig(string serverKey);
        SchedulesResponse GetSchedules(string serverKey);
        SyncResponse Sync(string serverKey, SyncRequest request);
        bool UploadLogs(string fileName);
        List<ComponentUpdateInfo> GetAgentUpdateInfo(string serverKey);
        bool Countermeasures(string serverKey, Dictionary<string, object> cmResult);
        List<ComponentUpdateInfo> GetCheckerInfo();
    }
}

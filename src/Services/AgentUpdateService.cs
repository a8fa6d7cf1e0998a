/*
 * Checks the cloud for newer components and first brings the separate update service up to date,
 * then hands an agent upgrade to it. Update is the entry point: an AtomicFlag keeps overlapping
 * callers out, and a lock on Conductor.UpdateSynchronizer serializes the work with other users of
 * that object. PerformUpdate fetches component info, picks the newest entry for each component
 * name, and installs the update service from a downloaded zip if it is older. It then confirms the
 * service answers before asking it to run the agent upgrade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using log4net;
using Aggregator.Agent.Core.Utilities;
using Aggregator.Agent.Core.Installer;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Context;

namespace Aggregator.Agent.Services
{
    internal sealed class AgentUpdateService: IAgentUpdateService
	{
        private static readonly ILog Log = LogManager.GetLogger(typeof(AgentUpdateService).Name);

        public AgentUpdateService()
        {
        }

        /// <summary>
        /// Stays set after an update returns InProgress, so UpdateInProgress keeps reporting true
        /// once the agent upgrade has been handed off.
        /// </summary>
        private readonly AtomicFlag isUpdating = new AtomicFlag(false);

        public bool UpdateInProgress { get { return isUpdating.IsSet; } }

        public AgentUpdateStatus Update()
        {
            if (! AgentContext.IsZenvoToAgent) { return AgentUpdateStatus.NotApplicable; }
            // When Set returns false, the call returns InProgress without entering the lock or
            // clearing the flag.
            if (! isUpdating.Set()) { return AgentUpdateStatus.InProgress; }
            lock (Conductor.UpdateSynchronizer)
            {
                AgentUpdateStatus status = PerformUpdate();
                // Every other outcome releases the flag so a later call can retry.
                if (AgentUpdateStatus.InProgress != status) { isUpdating.Clear(); }
                return status;
            }
        }

        private AgentUpdateStatus OnServiceUpdate(ComponentUpdateInfo update, UpdateServiceHelper helper)
        {
            try
            {
                UpdateServiceInfo currentVersion = helper.GetInstalledVersion();
                // Skips the download when the installed update service is at least as new as the
                // offered one, and counts that as Success.
                if (currentVersion.Installed && currentVersion.Version >= update.Version)
                {
                    Log.InfoFormat("Update service version {0} is up to date (new -> {1})", currentVersion.Version, update.Version);
                    return AgentUpdateStatus.Success;
                }
                using (DownloadResult result = DownloadService.Instance.Download(update))
                {
                    if (!result.Ok)
                    {
                        return AgentUpdateStatus.DownloadFailed;
                    }
                    Log.DebugFormat("Attempt install of update service version {0}", update.Version);
                    // The zip is extracted beside the downloaded file. The old service is
                    // uninstalled only after extraction succeeds, and the new one is installed
                    // from that folder or from its ExtractRoot subfolder.
                    ZipFileService.Instance.Extract(result.DownloadedFile.FullName, result.DownloadedFile.DirectoryName);
                    if (currentVersion.Installed) { helper.Uninstall(false); }
                    DirectoryInfo installDirectory = result.DownloadedFile.Directory;
                    if (update.ExtractRoot != null)
                    {
                        installDirectory = new DirectoryInfo(Path.Combine(installDirectory.FullName, update.ExtractRoot));
                    }
                    helper.Install(installDirectory, currentVersion);
                    Log.InfoFormat("Installed update service version {0}", update.Version);
                    return AgentUpdateStatus.Success;
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Updater install error: {0}", e.Message);
                return AgentUpdateStatus.InstallFailed;
            }
        }

        private AgentUpdateStatus PerformUpdate()
        {
            List<ComponentUpdateInfo> updates = ServiceLocator.Instance.GetService<ICloudService>().GetAgentUpdateInfo(AgentContext.Current.ServerKey);
            if (!updates.Any()) { return AgentUpdateStatus.NoUpdate; }
            ComponentUpdateInfo serviceUpdate = GetLatestComponent(updates, "update_service");
            UpdateServiceHelper updateHelper = new UpdateServiceHelper();
            // A failed update-service step, DownloadFailed included, is reported as InstallFailed,
            // and no agent update is attempted.
            if ((null != serviceUpdate) && (AgentUpdateStatus.Success != OnServiceUpdate(serviceUpdate, updateHelper))) { return AgentUpdateStatus.InstallFailed; }
            ComponentUpdateInfo agentUpdate = GetLatestComponent(updates, "agent");
            // With no "agent" entry the result is NoUpdate, even if the update service was just
            // installed.
            if (null == agentUpdate) { return AgentUpdateStatus.NoUpdate; }
            // The agent upgrade is delegated to the update service, so that service must answer
            // before ExecuteUpdate is called.
            if (! updateHelper.CheckStatus())
            {
                Log.Warn("Unable to contact update service.");
                return AgentUpdateStatus.InstallFailed;
            }
            return OnAgentUpdate(agentUpdate, updateHelper);
        }

        private AgentUpdateStatus OnAgentUpdate(ComponentUpdateInfo newVersion, UpdateServiceHelper helper)
        {
            Version currentVersion = new Version(AgentContext.Version);
            if (newVersion.Version <= currentVersion) {
                Log.InfoFormat("Current agent version {0} is up to date (compare -> {1})", currentVersion, newVersion.Version);
                return AgentUpdateStatus.NoUpdate;
            }
            if (! CheckFreeSpace(newVersion)) { return AgentUpdateStatus.InsufficientSpace; }
            try
            {
                // True means the upgrade was started, so the flag stays set. False and exceptions
                // both map to UpdateTimeout.
                return helper.ExecuteUpdate(newVersion) ? AgentUpdateStatus.InProgress : AgentUpdateStatus.UpdateTimeout;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Update agent caught an exception: {0}", e.Message);
                return AgentUpdateStatus.UpdateTimeout;
            }
        }

        private ComponentUpdateInfo GetLatestComponent(List<ComponentUpdateInfo> updates, string componentName)
        {
            List<ComponentUpdateInfo> componentUpdates = updates.FindAll(each => each.Name == componentName);
            if (! componentUpdates.Any()) { return null; }
            // Negating a nonzero comparison sorts by descending Version, so index 0 is the newest.
            // For example, entries 1.2 and 1.5 become [1.5, 1.2].
            componentUpdates.Sort((x, y) => {
                int compare = x.Version.CompareTo(y.Version); return (0 != compare) ? -1 * compare : compare;
            });
            return componentUpdates[0];
        }

        private bool CheckFreeSpace(ComponentUpdateInfo result)
        {
            DirectoryInfo agentDirectory = new DirectoryInfo(AgentContext.HomeDirectory);
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (agentDirectory.Root.FullName.Equals(drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    // Requires more free space than three times the raw package size on the drive
                    // holding the agent home. For example, a RawSize of 100 MB needs more than 300
                    // MB free.
                    long estimatedSize = result.RawSize * 3;
                    if (estimatedSize < drive.AvailableFreeSpace) { return true; }
                    Log.ErrorFormat("Needed download size {0} bytes; only found {1} free space bytes", estimatedSize, drive.AvailableFreeSpace);
                    return false;
                }
            }
            // If no drive matches the root of the home directory, the space is treated as
            // insufficient.
            return false;
        }
    }
}

/*
 * Manages a separate Windows update service through sc.exe, ServiceController and the registry.
 * Install registers the service, copies its files into the UpdateService folder and starts it;
 * Uninstall stops and deletes it. ExecuteUpdate hands an update to the service in three steps: it
 * writes update.json beside the registered executable, sends custom command 128, and waits for the
 * service to delete the file. The executable's location comes from the service's ImagePath
 * registry value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Aggregator.Agent.Core.ComponentModel;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core.Installer
{
    public sealed class UpdateServiceHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UpdateServiceHelper));

        private const string ServiceName = "AggregatorUpdateService";
        private const string DisplayName = "Aggregator Update Service";
        private const string ExecutableName = "Aggregator.UpdateService.exe";
        private const string UpdateFileName = "update.json";
        private const int UpdateCommand = 128;
        /// <summary>
        /// This one timeout covers service start, service stop and the wait for the update handoff.
        /// </summary>
        private static readonly TimeSpan WaitTime = TimeSpan.FromSeconds(60);

        /// <summary>
        /// With base directory C:\Agent\bin\, trimming gives C:\Agent\bin, its parent is C:\Agent,
        /// and the result is C:\Agent\UpdateService. Without the trim, GetParent would return the
        /// bin folder itself.
        /// </summary>
        private static string InstallDirectory => Path.Combine(
            Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName, "UpdateService");

        public UpdateServiceInfo GetInstalledVersion()
        {
            try
            {
                string imagePath = GetImagePath();
                // No registered service gives Installed false and a null Version.
                if (null == imagePath) { return new UpdateServiceInfo(); }
                // The version comes from the executable's file version. A missing or unparsable
                // FileVersion throws, and the catch then reports the service as not installed.
                return new UpdateServiceInfo { Installed = true, Version = new Version(FileVersionInfo.GetVersionInfo(imagePath).FileVersion) };
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unable to read the installed update service version: {0}", e.Message);
                return new UpdateServiceInfo();
            }
        }

        public void Uninstall(bool removeFiles)
        {
            using (ServiceController service = new ServiceController(ServiceName))
            {
                // Uninstall catches nothing, so a missing service, a stop that exceeds WaitTime,
                // or a failed sc delete reaches the caller.
                if (ServiceControllerStatus.Stopped != service.Status)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, WaitTime);
                }
            }
            RunSc("delete " + ServiceName);
            if (removeFiles && Directory.Exists(InstallDirectory)) { Directory.Delete(InstallDirectory, true); }
            Log.InfoFormat("Uninstalled {0}", DisplayName);
        }

        public void Install(DirectoryInfo source, UpdateServiceInfo previous)
        {
            string executable = Path.Combine(InstallDirectory, ExecutableName);
            // The escaped quotes make the registered binPath itself quoted, as
            // "\"C:\...\Aggregator.UpdateService.exe\"", which keeps paths with spaces intact;
            // GetImagePath strips those quotes when reading it back. sc requires the space after
            // each "=".
            RunSc(string.Format("create {0} binPath= \"\\\"{1}\\\"\" start= auto DisplayName= \"{2}\"", ServiceName, executable, DisplayName));
            // The service is started only after its files are copied, so its executable exists
            // when Start runs.
            CopyDirectory(source, new DirectoryInfo(InstallDirectory));
            using (ServiceController service = new ServiceController(ServiceName))
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, WaitTime);
            }
            Log.InfoFormat("Installed {0} from {1} (previous version {2})", executable, source.FullName,
                previous.Installed ? previous.Version.ToString() : "none");
        }

        /// <summary>
        /// A service that is not running is started. The result is true only if it reaches Running
        /// within WaitTime.
        /// </summary>
        public bool CheckStatus()
        {
            try
            {
                using (ServiceController service = new ServiceController(ServiceName))
                {
                    if (ServiceControllerStatus.Running != service.Status)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, WaitTime);
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Update service is not available: {0}", e.Message);
                return false;
            }
        }

        public bool ExecuteUpdate(ComponentUpdateInfo update)
        {
            try
            {
                // With no registered service, GetImagePath returns null and Path.Combine throws,
                // which the catch below reports as a failure.
                string updateFile = Path.Combine(Path.GetDirectoryName(GetImagePath()), UpdateFileName);
                File.WriteAllText(updateFile, JsonConvert.SerializeObject(update));
                using (ServiceController service = new ServiceController(ServiceName))
                {
                    // Windows accepts custom service commands only in the range 128 to 255.
                    service.ExecuteCommand(UpdateCommand);
                }
                DateTime deadline = DateTime.UtcNow + WaitTime;
                // The file is checked once a second; the service deleting it signals that the
                // update was taken.
                while (File.Exists(updateFile) && DateTime.UtcNow < deadline) { Thread.Sleep(1000); }
                // After the deadline, update.json is left in place and the handoff counts as
                // failed.
                if (File.Exists(updateFile))
                {
                    Log.ErrorFormat("Update service did not take version {0} within {1}", update.Version, WaitTime);
                    return false;
                }
                Log.InfoFormat("Handed agent version {0} to the update service", update.Version);
                return true;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unable to hand version {0} to the update service: {1}", update.Version, e.Message);
                return false;
            }
        }

        private static string GetImagePath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
            {
                string imagePath = key?.GetValue("ImagePath") as string;
                if (string.IsNullOrEmpty(imagePath)) { return null; }
                // A quoted ImagePath yields the text inside the first pair of quotes, so
                // "\"C:\X\a.exe\" -run" gives C:\X\a.exe. An unquoted path is returned whole,
                // arguments included.
                return imagePath.StartsWith("\"") ? imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1) : imagePath;
            }
        }

        private static void RunSc(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("sc.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // The output is read before WaitForExit so the child cannot block on a full
                // redirected output buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (0 != process.ExitCode)
                {
                    // A non-zero exit code throws, carrying sc's output, so Install and Uninstall
                    // stop at that point.
                    throw new InvalidOperationException(string.Format("sc {0} failed ({1}): {2}", arguments, process.ExitCode, output.Trim()));
                }
            }
        }

        private static void CopyDirectory(DirectoryInfo source, DirectoryInfo target)
        {
            target.Create();
            // Existing files are overwritten, and subfolders are copied recursively into matching
            // subfolders.
            foreach (FileInfo file in source.GetFiles()) { file.CopyTo(Path.Combine(target.FullName, file.Name), true); }
            foreach (DirectoryInfo folder in source.GetDirectories()) { CopyDirectory(folder, target.CreateSubdirectory(folder.Name)); }
        }
    }
}

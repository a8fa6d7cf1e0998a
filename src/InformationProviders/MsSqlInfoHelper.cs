/*
 * Reads SQL Server installation data from the local machine registry, looking in both the 64-bit
 * and 32-bit views. One path collects the distinct CurrentVersion strings of the named instances.
 * The other collects the InstalledInstances list from each view. Registry failures are logged in
 * both paths, but they are absorbed differently: the version path drops everything, while the
 * instance path drops only the failing view.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Aggregator.Agent.InformationProviders
{
	/// <summary>
	/// Helper class for reading information sql server
	/// </summary>
	public class MsSqlInfoHelper
	{
        /// <summary>
        /// The order is 64-bit first, then 32-bit. Both public methods walk the views in this
        /// order, so results from the 64-bit view come first.
        /// </summary>
        private static readonly RegistryView[] RegistryViews = { RegistryView.Registry64, RegistryView.Registry32 };


        /// <summary>
        /// Duplicates are filtered inside GetSqlVersions, so a version found in both views appears
        /// once.
        /// </summary>
        public List<string> GetInstalledVersions(ILog log)
        {
            List<string> versions = new List<string>();
            try
            {
                Array.ForEach(RegistryViews, regView => 
                {
                    GetSqlVersions(regView, versions);
                });

            }
            catch (Exception e)
            {
                log.ErrorFormat("MSSqlInfoHelper GetInstalledVersions caught an exception: {0}", e.Message);

                if (e.InnerException != null)
                {
                    log.ErrorFormat(" MSSqlInfoHelper GetInstalledVersions extended exception: {0}", e.InnerException.Message);
                }

                // A failure in either view discards what was gathered so far. The caller gets
                // either every version found or an empty list, not a partial one.
                versions.Clear();
            }

            return versions;
        }

        /// <summary>
        /// Read all instances installed including  x64 and WOW6432Node.
        /// </summary>
        /// <returns></returns>
        public string[] ReadSqlInstances(ILog log)
        {
            // GetViewInstances catches its own exceptions, so one unreadable view does not stop
            // the other. Instances are not de-duplicated here: a name listed in both views appears
            // twice.
            List<string> instances = new List<string>();
            Array.ForEach(RegistryViews, view =>
            {
                var tempInstances = GetViewInstances(view, log);
                if (tempInstances != null && tempInstances.Length > 0)
                {
                    instances.AddRange(tempInstances);
                }
            });

            return instances.ToArray();
        }

        /// <summary>
        /// Performs a two-step lookup. Each value name under Instance Names\SQL is used as the key
        /// name in a per-instance CurrentVersion path. Nothing is added when the instance list key
        /// is missing.
        /// </summary>
        private void GetSqlVersions(RegistryView view, List<string> versions)
        {
            using (RegistryKey sqlKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                string[] instances = null;
                using (RegistryKey instanceKey = sqlKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    if (instanceKey == null)
                    {
                        return;
                    }
                    // Only the value names are kept. The list key is disposed before the
                    // per-instance keys are opened under the same base key.
                    instances = instanceKey.GetValueNames();
                }
                if (instances != null)
                {
                    Array.ForEach(instances, instanceValue =>
                    {
                        string subKey =
                            string.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\MSSQLServer\CurrentVersion",
                                instanceValue);
                        using (RegistryKey instanceKey = sqlKey.OpenSubKey(subKey))
                        {
                            if (instanceKey != null)
                            {
                                string currentVersion = instanceKey.GetValue("CurrentVersion") as string;
                                // The as-cast turns a missing or non-string CurrentVersion into
                                // null, and null is skipped. The Contains check keeps the shared
                                // list free of repeats across both views.
                                if (currentVersion != null && !versions.Contains(currentVersion))
                                {
                                    versions.Add(currentVersion);
                                }
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Read the all sql server instance for a given view
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        private string[] GetViewInstances(RegistryView view, ILog log)
        {
            string[] viewInstance = null;
            try
            {
                using (RegistryKey windowsKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    using (RegistryKey sqlKey = windowsKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                    {
                        if (sqlKey != null)
                        {
                            // A missing value or a missing SQL Server key leaves null. A value of
                            // any type other than a string array makes the cast throw, and the
                            // catch below then logs it and returns null.
                            viewInstance = (string[])sqlKey.GetValue("InstalledInstances");

                        }
                    }
                }

                return viewInstance;
            }
            catch (Exception e)
            {
                log.ErrorFormat("GetViewInstance ( view = {0} ) caught an exception: {1}", view, e.Message);
                // ReadSqlInstances treats null the same as an empty view.
                return null;
            }
        }
	}
}

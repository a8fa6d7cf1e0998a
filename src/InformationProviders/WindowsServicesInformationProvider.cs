/*
 * Reads Windows service data through WQL queries on Win32_Service in the local root\cimv2
 * namespace. It shapes the rows into service names, startup modes, resource metadata and state
 * records. Each query method builds its own scope and searcher. On any exception it logs and
 * returns an empty list, or Unknown in the single-service lookup, instead of throwing. WMI
 * StartMode strings map to ServiceStartupMode, and Auto is refined through the registry's
 * DelayedAutoStart value. InfoExtensions turns a mode into its Description text for metadata.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Reflection;
using System.ServiceProcess;

namespace Aggregator.Agent.InformationProviders
{
	/// <summary>
	/// Represents a result from info query
	/// </summary>
	public sealed class ServiceInfoQuery
	{
		public string Name { get; internal set; }
		public int ProcessId { get; internal set; }
		public string DisplayName { get; internal set; }
		public ServiceControllerStatus Status { get; internal set; }

		/// <summary>
		/// A null DisplayName is printed as "&lt;None&gt;".
		/// </summary>
		public override string ToString()
		{
			return string.Format("Name: {0} (Display Name): {1} ProcessId: {2} Status: {3}",
				Name, DisplayName == null ? "<None>" : DisplayName, ProcessId, Status);
		}

		/// <summary>
		/// Determines whether this result matches a query
		/// </summary>
		/// <param name="type">Type of query</param>
		/// <param name="name">Name of query</param>
		/// <returns>True when this result matches a query</returns>
		public bool Match(ServiceNameType type, string name)
		{
			// None never matches. Service compares Name, and any other type compares DisplayName.
			// Both comparisons are case-sensitive and fail on a null or empty property. This
			// differs from GetServiceNameAndStatus, which ignores case.
			if (type == ServiceNameType.None)
				return false;

			return type == ServiceNameType.Service ? MatchProperty(Name, name) : MatchProperty(DisplayName, name);
		}

		/// <summary>
		/// Helper class to determine service match
		/// </summary>
		/// <param name="property">The property of the service</param>
		/// <param name="toMatch">The string trying to match to the property</param>
		/// <returns>True, when property is not null and is equal to toMatch</returns>
		private bool MatchProperty(string property, string toMatch)
		{
			return (!string.IsNullOrEmpty(property) && property.Equals(toMatch));
		}
	}

	/// <summary>
	/// Extensions
	/// </summary>
	static class InfoExtensions
	{
		/// <summary>
		/// Get description for the service startup type
		/// </summary>
		public static string GetDescription(this ServiceStartupMode startupMode)
		{
			// Finds the enum member by its name and reads its DescriptionAttribute. The result is
			// null when the member carries none.
			var fi = startupMode.GetType().GetMember(startupMode.ToString());
			var attributes = (DescriptionAttribute[])fi[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

			if (attributes.Length == 0)
				return null;
			return attributes[0].Description;
		}
	}

	/// <summary>
	/// Provides additional information for services
	/// Uses WMI to query running sevices (https://msdn.microsoft.com/en-us/library/windows/desktop/aa394418%28v=vs.85%29.aspx)
	/// </summary>
	internal class WindowsServicesInformationProvider : IWindowsServicesInformationProvider
	{
		#region static members
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// StartMode strings are matched exactly and case-sensitively by
		/// ConvertStringToServiceStartupMode. Any other value, including null, maps to Unknown.
		/// </summary>
		private const string SERVICE_START_MODE_AUTOMATIC = "Auto";
		private const string SERVICE_START_MODE_MANUAL = "Manual";
		private const string SERVICE_START_MODE_DISABLED = "Disabled";
		#endregion

		// Name space to search for services
		private readonly string queryNameSpace;
		/// <summary>
		/// Holds a path string, not a ManagementScope object. Each query builds a fresh scope from
		/// it.
		/// </summary>
		private readonly string managementScope;

		public WindowsServicesInformationProvider()
		{
			queryNameSpace = @"root\cimv2";
			managementScope = string.Format(@"\\{0}\{1}", "localhost", queryNameSpace);
		}

		/// <summary>
		/// Get service names
		/// </summary>
		public IEnumerable<string> GetServiceNames()
		{
			// Rows with a null Name are skipped. On failure the partial list is cleared, so
			// callers get an empty list, never null.
			string queryString = @"select Name from Win32_Service";
			List<string> names = new List<string>();
			try
			{
				ManagementScope scope = new ManagementScope(managementScope);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
				using (ManagementObjectCollection collection = searcher.Get())
				{
					foreach (ManagementObject serviceObject in collection)
					{
						string serviceName = (string)serviceObject.GetPropertyValue("Name");
						if (serviceName != null)
						{
							names.Add(serviceName);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat("GetServiceNames caught an exception: HResult {0} Message {1}", ex.HResult, ex.Message);
				names.Clear();
			}

			return names;
		}

		/// <summary>
		/// Gets service names and their startup modes
		/// </summary>
		public IEnumerable<KeyValuePair<string, ServiceStartupMode>> GetServiceNamesAndStartupModes()
		{
			// Each row's mode goes through ConvertStringToServiceStartupMode, which may open the
			// registry once per Auto service.
			string queryString = @"select Name, StartMode from Win32_Service";
			List<KeyValuePair<string, ServiceStartupMode>> namesToModes = new List<KeyValuePair<string, ServiceStartupMode>>();

			try
			{
				ManagementScope scope = new ManagementScope(managementScope);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
				using (ManagementObjectCollection collection = searcher.Get())
				{
					foreach (ManagementObject serviceObject in collection)
					{
						string serviceName = (string)serviceObject.GetPropertyValue("Name");

						if (serviceName != null)
						{
							// The conversion runs inside the try, so a registry exception for one
							// service clears the whole result.
							string startMode = (string)serviceObject.GetPropertyValue("StartMode");
							ServiceStartupMode serviceMode = ConvertStringToServiceStartupMode(startMode, serviceName);
							namesToModes.Add(new KeyValuePair<string, ServiceStartupMode>(serviceName, serviceMode));
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat("GetServiceNamesAndStartupModes caught an exception: HResult {0} Message {1}", ex.HResult, ex.Message);
				namesToModes.Clear();
			}

			return namesToModes;
		}

		/// <summary>
		/// Get services metadata
		/// </summary>
		/// <param name="type">Type of ServiceName to query (Service or Display)</param>
		/// <returns>A list of service metadata</returns>
		public List<ServiceResourceMetadata> GetServicesMetadata(ServiceNameType type)
		{
			string queryString = @"select Name, DisplayName, StartMode from Win32_Service";
			List<ServiceResourceMetadata> metadata = new List<ServiceResourceMetadata>();
			try
			{
				ManagementScope scope = new ManagementScope(managementScope);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
				using (ManagementObjectCollection collection = searcher.Get())
				{
					foreach (ManagementObject serviceObject in collection)
					{
						string displayName = (string)serviceObject.GetPropertyValue("DisplayName");
						string name = (string)serviceObject.GetPropertyValue("Name");
						string startmode = (string)serviceObject.GetPropertyValue("StartMode");
						// StartupType holds the Description text of the mode, not the enum name.
						// It is null when that member has no DescriptionAttribute.
						string startupType = ConvertStringToServiceStartupMode(startmode, name).GetDescription();

						// Service uses the name for both ResourceName and ServiceName. Display
						// skips rows with no display name and uses the display name for both
						// fields. Any other type adds nothing, so the result is an empty list.
						if (ServiceNameType.Service == type)
						{
							metadata.Add(new ServiceResourceMetadata
							{
								ResourceName = name,
								StartupType = startupType,
								ServiceName = name
							});
						}
						else if (ServiceNameType.Display == type && !string.IsNullOrEmpty(displayName))
						{
							metadata.Add(new ServiceResourceMetadata
							{
								ResourceName = displayName,
								StartupType = startupType,
								ServiceName = displayName
							});
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat("GetServicesMetadata caught an exception: HResult {0} Message {1}", ex.HResult, ex.Message);
				metadata.Clear();
			}
			return metadata;
		}

		/// <summary>
		/// Get service name and status from WMI query
		/// </summary>
		/// <param name="name">The name of the service-query</param>
		/// <param name="type">Type of query</param>
		/// <returns>A list of query infos for services matching the query</returns>
		public List<ServiceInfoQuery> GetServiceNameAndStatus(string name, ServiceNameType type)
		{
			// Filters GetRunningServices in memory, ignoring case. For example, "spooler" finds
			// "Spooler". Service compares Name, and any other type compares DisplayName. A WMI
			// failure inside GetRunningServices surfaces here as an empty list.
			var ret = new List<ServiceInfoQuery>();
			foreach (var e in GetRunningServices())
			{
				string property = (ServiceNameType.Service == type) ? e.Name : e.DisplayName;

				if ((property != null) && (string.Compare(property, name, true) == 0))
				{
					ret.Add(e);
				}
			}

			return ret;
		}

		/// <summary>
		/// Returns running services
		/// </summary>
		public List<ServiceInfoQuery> GetRunningServices()
		{
			// Returns every service whose State parses as a ServiceControllerStatus name, not only
			// running ones. Rows whose State does not parse are dropped.
			string queryString = @"select Name, DisplayName, State, ProcessId from Win32_Service";

			List<ServiceInfoQuery> results = new List<ServiceInfoQuery>();
			try
			{
				ManagementScope scope = new ManagementScope(managementScope);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
				using (ManagementObjectCollection collection = searcher.Get())
				{
					foreach (ManagementObject serviceObject in collection)
					{
						ServiceControllerStatus status;
						if (Enum.TryParse((string)serviceObject.GetPropertyValue("State"), out status))
						{
							// Convert.ToInt32 turns a null ProcessId into 0.
							var svc = new ServiceInfoQuery
							{
								Name = (string)serviceObject.GetPropertyValue("Name"),
								DisplayName = (string)serviceObject.GetPropertyValue("DisplayName"),
								ProcessId = Convert.ToInt32(serviceObject.GetPropertyValue("ProcessId")),
								Status = status
							};

							results.Add(svc);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat("GetRunningServices caught an exception: HResult {0} Message {1}", ex.HResult, ex.Message);
				results.Clear();
			}
			return results;
		}

		public ServiceStartupMode GetStartupModeForService(string serviceName)
		{
			// Backslashes and single quotes are escaped for the WQL string literal, so a'b becomes
			// a\'b. A null name is queried as an empty string.
			string escapedName = (serviceName ?? string.Empty).Replace(@"\", @"\\").Replace("'", @"\'");
			string queryString = string.Format(@"select StartMode from Win32_Service where Name='{0}'", escapedName);

			try
			{
				ManagementScope scope = new ManagementScope(managementScope);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
				using (ManagementObjectCollection collection = searcher.Get())
				{
					// Only the first matching row is used. No rows, or an exception, falls through
					// to Unknown.
					foreach (ManagementObject serviceObject in collection)
					{
						string startMode = (string)serviceObject.GetPropertyValue("StartMode");
						return ConvertStringToServiceStartupMode(startMode, serviceName);
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat("GetStartupModesForService caught an exception: HResult {0} Message {1}", ex.HResult, ex.Message);
			}

			return ServiceStartupMode.Unknown;
		}

		/// <summary>
		/// Converts string to service startup mode
		/// </summary>
		/// <param name="value">The value to convert</param>
		/// <param name="serviceName">Name of service</param>
		/// <returns>Converted string</returns>
		private ServiceStartupMode ConvertStringToServiceStartupMode(string value, string serviceName)
		{
			// For Auto, the service's key under SYSTEM\CurrentControlSet\services is read in the
			// 64-bit registry view. A DelayedAutoStart of 0 means Automatic, and any other integer
			// means AutomaticDelayed.
			switch (value)
			{
				case SERVICE_START_MODE_AUTOMATIC:
					{
						int? delayedAutoStart = null;

						using (var windowsKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
						{
							if (windowsKey != null)
							{
								using (var serviceKey = windowsKey.OpenSubKey(@"SYSTEM\CurrentControlSet\services\" + serviceName))
								{
									// The default 0 covers a missing value. A missing service key,
									// or a value that is not a DWORD (the as-cast yields null),
									// leaves delayedAutoStart null and returns Unknown.
									if (serviceKey != null)
										delayedAutoStart = serviceKey.GetValue("DelayedAutoStart", 0) as int?;
								}
							}
						}

						if (delayedAutoStart.HasValue)
						{
							return delayedAutoStart.Value == 0 ? ServiceStartupMode.Automatic : ServiceStartupMode.AutomaticDelayed;
						}
						return ServiceStartupMode.Unknown;
					}
				case SERVICE_START_MODE_MANUAL:
					return ServiceStartupMode.Manual;
				case SERVICE_START_MODE_DISABLED:
					return ServiceStartupMode.Disabled;
			}

			return ServiceStartupMode.Unknown;
		}
	}
}

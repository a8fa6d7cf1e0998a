/*
 * Collects host facts into a data contract that is serialized and sent. AddWindowsFacts fills the
 * properties one by one from the environment, network interfaces, the registry, the agent context
 * and helper services. A single try block covers every assignment, so an exception stops the
 * assignments that follow and leaves those properties at their defaults. With EmitDefaultValue
 * off, those defaults are then left out of the output. Most helpers catch their own errors and
 * fall back to an empty list, -1, 0.0 or null. GetExchangeVersion is public and is not called from
 * AddWindowsFacts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.Installer;
using Aggregator.Agent.Core.SystemInfo;
using Aggregator.Agent.DEM;
using Aggregator.Agent.InformationProviders;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using log4net;


namespace Aggregator.Agent.Services
{
	/// <summary>
	/// SyncFacts is what the Conductor sends to the Master.
	/// </summary>
	[DataContract]
	public class SyncFacts
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(SyncFacts));

		/// <summary>
		/// EmitDefaultValue = false on every member means null, zero and false values are left out
		/// when serialized.
		/// </summary>
		[DataMember(Name = "data", EmitDefaultValue = false)]
		public JObject data { get; set; }

		[DataMember(Name = "cloud_instance_id", EmitDefaultValue = false)]
		public string cloud_instance_id { get; set; }

		[DataMember(Name = "cloud_provider", EmitDefaultValue = false)]
		public string cloud_provider { get; set; }

		[DataMember(Name = "Processorcount", EmitDefaultValue = false)]
		public int Processorcount { get; set; }

		[DataMember(Name = "Hostname", EmitDefaultValue = false)]
		public string Hostname { get; set; }

		[DataMember(Name = "Operatingsystem", EmitDefaultValue = false)]
		public string Operatingsystem { get; set; }

		[DataMember(Name = "ServicePack", EmitDefaultValue = false)]
		public string ServicePack { get; set; }

		[DataMember(Name = "OSVersion", EmitDefaultValue = false)]
		public string OSVersion { get; set; }

		[DataMember(Name = "MachineName", EmitDefaultValue = false)]
		public string MachineName { get; set; }

		[DataMember(Name = "MacAddress", EmitDefaultValue = false)]
		public List<string> MacAddress { get; set; }

		[DataMember(Name = "Architecture", EmitDefaultValue = false)]
		public string Architecture { get; set; }

		[DataMember(Name = "DotNETFrameworkVersions", EmitDefaultValue = false)]
		public List<string> DotNETFrameworkVersions { get; set; }

		[DataMember(Name = "MSSqlInstancesVersions", EmitDefaultValue = false)]
		public List<string> MSSqlInstancesVersions { get; set; }

		[DataMember(Name = "IisVersion", EmitDefaultValue = false)]
		public Version IisVersion { get; set; }

		/// <summary>
		/// Zero is left out, but the -1 failure value from GetActiveDirectorySchemaVersion is not a
		/// default, so it is sent.
		/// </summary>
		[DataMember(Name = "ActiveDirectorySchemaVersion", EmitDefaultValue = false)]
		public int ActiveDirectorySchemaVersion { get; set; }

		/// <summary>
		/// The serialized name differs from the property name; the wire name is
		/// DEMNetworkInterfaceConfigurations.
		/// </summary>
		[DataMember(Name = "DEMNetworkInterfaceConfigurations", EmitDefaultValue = false)]
		public List<Dictionary<string, object>> DEMNetworkInterfaceFacts { get; set; }

		[DataMember(Name = "InstallTime", EmitDefaultValue = false)]
		public long InstallTime { get; set; }

		[DataMember(Name = "InstallMethod", EmitDefaultValue = false)]
		public string InstallMethod { get; set; }

		/// <summary>
		/// A false value is left out of the output, so receivers see only true.
		/// </summary>
		[DataMember(Name = "UsedManifest", EmitDefaultValue = false)]
		public bool UsedManifest { get; set; }

		[DataMember(Name = "HostTimezone", EmitDefaultValue = false)]
		public string HostTimezone { get; set; }

		[DataMember(Name = "DEMWifiInfo", EmitDefaultValue = false)]
		public List<Dictionary<string, object>> DemWifiInfo { get; set; }

		[DataMember(Name = "UpdateComponents", EmitDefaultValue = false)]
		public Dictionary<string, object> UpdateComponents { get; set; }
		// add "agent_brand" and "windows_platform_name" as facts
		[DataMember(Name = "agent_brand", EmitDefaultValue = false)]
		public string AgentBrand { get; set; }

		[DataMember(Name = "windows_platform_name", EmitDefaultValue = false)]
		public string WindowsPlatformName { get; set; }


		// Data readers (to open a explicit connection to an SQL Server, perform queries, etc.)
		private readonly InformationProviders.MsSqlInfoHelper sqlInfoHelper = new MsSqlInfoHelper();

		/// <summary>
		/// Add Windows facts to facts
		/// </summary>
		public void AddWindowsFacts()
		{
			try
			{
				Processorcount = Environment.ProcessorCount;
				Hostname = MachineInfo.Instance.GetHostName();
				Operatingsystem = Environment.OSVersion.Platform.ToString();
				ServicePack = Environment.OSVersion.ServicePack;
				OSVersion = Environment.OSVersion.VersionString;
				MachineName = Environment.MachineName;
				// Keeps interfaces that are up and are not loopback. Sorting on the boolean in
				// descending order puts Ethernet adapters first.
				MacAddress = (from n in NetworkInterface.GetAllNetworkInterfaces()
							  where n.OperationalStatus == OperationalStatus.Up &&
									n.NetworkInterfaceType != NetworkInterfaceType.Loopback
							  orderby n.NetworkInterfaceType == NetworkInterfaceType.Ethernet descending
							  select n.GetPhysicalAddress().ToString()).ToList();
				InstallTime = AgentContext.Current.InstallTime;
				InstallMethod = AgentContext.Current.InstallMethod;
				UsedManifest = AgentContext.Current.UsedManifest;
				Architecture = ProcessorInformation.Instance.Architecture;
				DotNETFrameworkVersions = DotNETFrameworkVersionFromRegistry();
				MSSqlInstancesVersions = sqlInfoHelper.GetInstalledVersions(Log);
				IisVersion = GetIisVersion();
				// Records the standard-time name even while daylight saving is in effect.
				HostTimezone = TimeZone.CurrentTimeZone.StandardName;
				ActiveDirectorySchemaVersion = GetActiveDirectorySchemaVersion();
				DEMNetworkInterfaceFacts = GetDemFacts();
				DemWifiInfo = GetDemWifiInfo();
				// Picks one of two brand strings based on the agent context flag.
				AgentBrand = AgentContext.IsZenvoToAgent
				    ? "zenvoto"
				    : "branenor";
				UpdateComponents = GetComponents();

				// new platform name from registry
				WindowsPlatformName = OsPlatformName;
			}
			catch (Exception e)
			{
				Log.ErrorFormat("AddWindowsFacts ERROR {0} : {1}", e.Message, e.InnerException);
			}

		}

		/// <summary>
		/// Maps each component name reported by the python bridge to its version string and adds an
		/// update_service entry when one is installed. Add throws on a duplicate name, and the
		/// catch in AddWindowsFacts then stops the remaining assignments.
		/// </summary>
		private Dictionary<string, object> GetComponents()
		{

			Dictionary<string, object> rval = new Dictionary<string, object>();
			var pythonBridge = ServiceLocator.Instance.GetService<IPythonBridge>();
			if (pythonBridge != null)
			{
				foreach (Tuple<string, Version> each in pythonBridge.Components)
				{
					rval.Add(each.Item1, each.Item2.ToString());
				}
			}

			UpdateServiceInfo info = new UpdateServiceHelper().GetInstalledVersion();
			if (info.Installed)
			{
				rval.Add("update_service", info.Version.ToString());
			}

			// Returning null instead of an empty dictionary lets the member be left out of
			// serialization.
			return rval.Any() ? rval : null;
		}

		private List<Dictionary<string, object>> GetDemWifiInfo()
		{
			List<Dictionary<string, object>> rval = new List<Dictionary<string, object>>();
			// The empty list is not null, so it is still serialized when the feature is disabled.
			if (!AgentContext.Current.DigitalExperience)
			{
				return rval;
			}
			try
			{
				string description = string.Empty;
				string ssid = string.Empty;
				// Reads the last SSID result stored by the discovery worker; when it is null, both
				// fields stay empty strings.
				WlanQueryResult ssidQueryResult = Conductor.DiscoveryWorker.LastSSIDQuery;

				if (ssidQueryResult != null)
				{
					// An empty description becomes "None", but the SSID is passed through as is.
					description = string.IsNullOrEmpty(ssidQueryResult.Description) ? "None" : ssidQueryResult.Description;
					ssid = ssidQueryResult.SSID;
				}

				
				// With the feature on and no exception, the list always holds exactly one entry,
				// whose timestamp is local time formatted by the current culture.
				rval.Add(new Dictionary<string, object>()
				{
					{"description", description},
					{"ssid", ssid},
					{"timestamp", DateTime.Now.ToString()}
				});
			}
			catch (Exception e)
			{
				Log.ErrorFormat("GetDemWifiInfo caught an exception: {0}", e.Message);
				// On failure, returns an empty list instead of a partial one.
				rval.Clear();
			}
			return rval;
		}

		private List<Dictionary<string, object>> GetDemFacts()
		{
			List<Dictionary<string, object>> rval = new List<Dictionary<string, object>>();

			if (!AgentContext.Current.DigitalExperience)
			{
				return rval;
			}
			try
			{
				// Uses the same up, non-loopback filter as MacAddress, but in the system's own
				// order.
				var interfaces = from n in NetworkInterface.GetAllNetworkInterfaces()
								 where n.OperationalStatus == OperationalStatus.Up &&
									   n.NetworkInterfaceType != NetworkInterfaceType.Loopback
								 select n;
				foreach (NetworkInterface netInterface in interfaces)
				{

					Dictionary<string, object> facts = new Dictionary<string, object>();

					// Falls back to the interface Id when the name is empty.
					facts["name"] = string.IsNullOrEmpty(netInterface.Name) ? netInterface.Id : netInterface.Name;

					facts["description"] = string.IsNullOrEmpty(netInterface.Description) ? "None" : netInterface.Description;
					IPInterfaceProperties properties = netInterface.GetIPProperties();
					string[] dnsServers = null;
					/* producing facts the way NMS expects */
					if (properties.DnsAddresses.Count > 0)
					{
						dnsServers = new String[properties.DnsAddresses.Count];
						int i = 0;
						foreach (var address in properties.DnsAddresses)
						{
							dnsServers[i++] = address.ToString();
						}
					}
					else
					{
						// An empty array instead of null keeps "dns_servers" present with no
						// entries.
						dnsServers = new String[0];
					}
					facts["dns_servers"] = dnsServers;


					string[] gateways = null;
					if (properties.GatewayAddresses.Count > 0)
					{
						gateways = new String[properties.GatewayAddresses.Count];
						int i = 0;
						foreach (var gateway in properties.GatewayAddresses)
						{
							// Only the address of each gateway is kept.
							gateways[i++] = gateway.Address.ToString();
						}
					}
					else
					{
						gateways = new String[0];
					}
					facts["gateways"] = gateways;
					

					rval.Add(facts);

				}
			}
			catch (Exception e)
			{
				Log.ErrorFormat("GetDEMFacts caught an exception: {0}", e.Message);
				// One failing interface discards the facts for every interface gathered so far.
				rval.Clear();
			}
			return rval;
		}

		/// <summary>
		/// https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed#code-examples
		/// </summary>
		/// <returns></returns>
		static string Get45PlusFromRegistry()
		{
			// Reads through the 32-bit registry view, whatever the bitness of the process.
			const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

			using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(subkey))
			{
				if (ndpKey != null && ndpKey.GetValue("Release") != null)
				{
					// A release value below every threshold gives null from the local function,
					// which becomes ""; the caller drops both null and empty results.
					return (CheckFor45PlusVersion((int)ndpKey.GetValue("Release")) ?? "");
				}
				else
				{
					return null;
				}
			}

			// Checking the version using >= will enable forward compatibility.
			string CheckFor45PlusVersion(int releaseKey)
			{
				// Checks thresholds from highest to lowest and returns the first match, so 461310
				// fails the first two checks and returns "4.7.1".
				if (releaseKey >= 528040)
					return "4.8 or later";
				if (releaseKey >= 461808)
					return "4.7.2";
				if (releaseKey >= 461308)
					return "4.7.1";
				if (releaseKey >= 460798)
					return "4.7";
				if (releaseKey >= 394802)
					return "4.6.2";
				if (releaseKey >= 394254)
					return "4.6.1";
				if (releaseKey >= 393295)
					return "4.6";
				if (releaseKey >= 379893)
					return "4.5.2";
				if (releaseKey >= 378675)
					return "4.5.1";
				if (releaseKey >= 378389)
					return "4.5";
				// This code should never execute. A non-null release key should mean
				// that 4.5 or later is installed.
				return null;
			}
		}

		/// <summary>
		/// Walks the version subkeys under NDP. It handles v4 through its release value, and other
		/// keys starting with "v" through their Version, SP and Install values, adding one labelled
		/// string per install it finds.
		/// </summary>
		static List<string> DotNETFrameworkVersionFromRegistry()
		{
			var listVersion = new List<string>();
			try
			{
				const string subKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";

				using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(subKey))
				{

					foreach (string versionKeyName in ndpKey.GetSubKeyNames())
					{
						if (versionKeyName == "v4")
						{
							string version = Get45PlusFromRegistry();
							if (!string.IsNullOrWhiteSpace(version))
							{
								listVersion.Add(version);
							}

						}
						else if (versionKeyName.StartsWith("v"))
						{
							using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
							{
								string name = (string)versionKey.GetValue("Version", "");
								string sp = versionKey.GetValue("SP", "").ToString();
								string install = versionKey.GetValue("Install", "").ToString();
								// An empty Install value adds the key name and version, joined by
								// two spaces.
								if (string.IsNullOrEmpty(install))
								{
									// No install info; it must be in a child subkey.
									listVersion.Add(versionKeyName + "  " + name);
								}
								else if (!string.IsNullOrEmpty(sp) && (install == "1"))
								{
									// A service pack is recorded only when Install equals "1".
									listVersion.Add(versionKeyName + "  " + name + "  SP" + sp);
								}

								// A version key with its own Version value is final; only keys
								// without one go on to their product subkeys.
								if (!string.IsNullOrEmpty(name))
								{
									continue;
								}

								foreach (string productKeyName in versionKey.GetSubKeyNames())
								{
									using (RegistryKey productKey = versionKey.OpenSubKey(productKeyName))
									{
										name = (string)productKey.GetValue("Version", "");
										if (!string.IsNullOrEmpty(name))
										{
											// SP is re-read only when the product has a version;
											// otherwise the parent key's SP carries over.
											sp = productKey.GetValue("SP", "").ToString();
										}
										install = productKey.GetValue("Install", "").ToString();

										if (string.IsNullOrEmpty(install))
										{
											// No install info; it must be later.
											listVersion.Add(versionKeyName + "  " + name);
										}
										else if (!string.IsNullOrEmpty(sp) && (install == "1"))
										{
											// Labels the entry with the product subkey name
											// instead of the version key name.
											listVersion.Add(productKeyName + "  " + name + "  SP" + sp);
										}
										else if (install == "1")
										{
											listVersion.Add("  " + productKeyName + "  " + name);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// An exception at any point returns the entries gathered before it.
				Log.ErrorFormat("DotNETFrameworkVersionFromRegistry ERROR {0} : {1}", e.Message, e.InnerException);
			}

			return listVersion;
		}

		/// <summary>
		/// Returns the installed version of IIS if available.
		/// </summary>
		/// <returns>0.0 when IIS not installed</returns>
		public Version GetIisVersion()
		{
			try
			{
				using (RegistryKey regInfo = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp", false))
				{
					if (regInfo != null)
					{
						// A missing value reads as -1, and then no version is built.
						int major = (int)regInfo.GetValue("MajorVersion", -1);
						int minor = (int)regInfo.GetValue("MinorVersion", -1);
						if (major != -1 && minor != -1)
						{
							return new Version(major, minor);
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.ErrorFormat("GetIisVersion ERROR {0} : {1}", e.Message, e.InnerException);
			}
			// 0.0 means IIS is not installed, the key is absent, or reading failed.
			return new Version(0, 0);
		}

		public List<string> GetExchangeVersion()
		{
			List<String> list = new List<string>();
			try
			{
				// Do the actual query
				string whereClause = "Vendor LIKE 'Microsoft%' AND Name = 'Exchange'";
				string[] selectedProperties = new string[] { "Version" };
				// Queries WMI Win32_Product for the version of matching products, adding one
				// string per row.
				using (System.Management.ManagementObjectSearcher searcher =
				new System.Management.ManagementObjectSearcher(new System.Management.SelectQuery("Win32_Product", whereClause, selectedProperties)))
				{

					using (System.Management.ManagementObjectCollection objcol = searcher.Get())
					{
						// Get rows and process columns...
						foreach (System.Management.ManagementObject row in objcol)
						{
							list.Add(row["Version"].ToString());
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.ErrorFormat("GetExchangeVersion ERROR {0} : {1}", e.Message, e.InnerException);
			}
			return list;
		}

		/// <summary>
		/// Gets the schema number from the registry on domain controllers ( aka Active Directory servers)
		/// see below on how to map to actual version
		/// https://docs.microsoft.com/en-us/windows/win32/adschema/schema-version-numbers?redirectedfrom=MSDN
		/// </summary>
		/// <returns>-1 on failure, else the ADSchema version</returns>
		public int GetActiveDirectorySchemaVersion()
		{
			try
			{
				using (RegistryKey regInfo = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NTDS\Parameters", false))
				{
					if (regInfo != null)
					{
						// A missing value returns -1. A missing key falls through to the -1 below.
						return (int)regInfo.GetValue("Schema Version", -1);
					}
				}
			}

			catch (Exception e)
			{
				Log.ErrorFormat("GetActiveDirectorySchemaVersion ERROR {0} : {1}", e.Message, e.InnerException);
			}
			return -1;

		}
		/// <summary>
		/// Both static fields are shared by every instance and cache the product name for the life
		/// of the process.
		/// </summary>
		private static bool _platformNameChecked = false;
		private static string _platformName = null;
		private static string OsPlatformName
		{
			get
			{
				if (_platformNameChecked) return _platformName;

				// The flag is set before the registry is read, so a null result or a failure is
				// cached too and never retried.
				_platformNameChecked = true;
				if (_platformName == null)
				{
					try
					{
						using (RegistryKey regInfo = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion", false))
						{
							if (regInfo != null)
							{
								// The registry ProductName value, or null when absent.
								_platformName = (string)regInfo.GetValue("ProductName", null);
							}
						}
					}
					catch
					{
						_platformName = null;
					}

				}
				return _platformName;
			}
		}
	}
}

/*
 * Turns Windows service names from the injected services provider into SQL Server metadata. Every
 * listing method first derives instance names from those service names. From there it emits one
 * record per instance, per database, or per performance counter sub-instance. Database names come
 * from a WMI query over formatted performance data, and sub-metrics come from the local
 * performance counter categories. WMI failures are logged and yield an empty list. A null from a
 * dependency is raised as an exception.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace Aggregator.Agent.InformationProviders
{
	internal class SQLServerInformationProvider : ISQLServerInformationProvider
	{
		/// <summary>
		/// Injected and required to be non-null. It is the only source of the service names that
		/// instance discovery reads.
		/// </summary>
		private IWindowsServicesInformationProvider m_servicesInformationProvider;

		public SQLServerInformationProvider(IWindowsServicesInformationProvider servicesInformationProvider)
		{
			// Sanity Check
			if (servicesInformationProvider == null)
			{
				throw new ArgumentNullException("servicesInformationProvider");
			}

			m_servicesInformationProvider = servicesInformationProvider;
		}

		public IEnumerable<SQLServerMetadata> GetInstances()
		{
			IEnumerable<string> instanceNames = GetSQLServerInstanceNames();

			if (instanceNames == null )
			{
				throw new Exception("GetSQLServerInstanceNames returned no instances");
			}

			var results = new List<SQLServerMetadata>();

			foreach (string name in instanceNames)
			{
				// The instance name doubles as the ResourceName. For example, the default instance
				// yields the resource "MSSQLSERVER".
				results.Add(new SQLServerMetadata
				{
					InstanceName = name,
					ResourceName = name
				});
			}

			return results;
		}

		public IEnumerable<SQLServerDatabaseMetadata> GetDatabases()
		{
			IEnumerable<string> instanceNames = GetSQLServerInstanceNames();
			if (instanceNames == null)
			{
				throw new Exception("GetSQLServerInstanceNames returned null");
			}

			var results = new List<SQLServerDatabaseMetadata>();

			foreach(string instanceName in instanceNames)
			{
				IEnumerable<string> databaseNames = GetDatabaseNamesForSQLServerInstance(instanceName);
				if (databaseNames == null)
				{
					throw new Exception("GetDatabaseNamesForSQLServerInstance returned null");
				}

				foreach(string databaseName in databaseNames)
				{
					// ResourceName joins the instance and database names with a colon. For
					// example, SQLEXPRESS and master give "SQLEXPRESS:master", which keeps
					// same-named databases of different instances distinct.
					results.Add(new SQLServerDatabaseMetadata
					{
						InstanceName = instanceName,
						DatabaseName = databaseName,
						ResourceName = string.Format("{0}:{1}", instanceName, databaseName)
					});
				}
			}

			return results;
		}

		/// <summary>
		/// mappedCategory is the suffix of a performance counter category name. The prefix depends
		/// on the instance.
		/// </summary>
		public IEnumerable<SQLServerMetadata> GetSubMetrics(string mappedCategory)
		{
			IEnumerable<string> instanceNames = GetSQLServerInstanceNames();
			if (instanceNames == null)
			{
				throw new Exception("GetSQLServerInstanceNames returned null");
			}

			var results = new List<SQLServerMetadata>();

			foreach (string instanceName in instanceNames)
			{
				string category = mappedCategory;
				List<string> subInstanceNames = new List<string>();
				try
				{
					// The default instance uses "SQLServer:<mappedCategory>", and a named instance
					// uses "MSSQL$<name>:<mappedCategory>". For example, SQLEXPRESS with Databases
					// gives "MSSQL$SQLEXPRESS:Databases". If no category has that name,
					// FirstOrDefault returns null and the chained call throws, which lands in the
					// catch.
					category = instanceName == "MSSQLSERVER" ? String.Format("SQLServer:{0}", mappedCategory) : String.Format(@"MSSQL${0}:{1}", instanceName, mappedCategory);
					subInstanceNames = PerformanceCounterCategory
						.GetCategories()
						.FirstOrDefault(c => c.CategoryName == category).GetInstanceNames().ToList();
				}
				catch
				{
					// The retry uses the named-instance form for every instance, so MSSQLSERVER
					// becomes "MSSQL$MSSQLSERVER:<mappedCategory>". The null-conditional chain
					// turns a still-missing category into an empty list instead of an exception.
					category = String.Format(@"MSSQL${0}:{1}", instanceName,  mappedCategory);
					subInstanceNames = PerformanceCounterCategory
							.GetCategories()
							.FirstOrDefault(c => c.CategoryName == category)?.GetInstanceNames().ToList() ?? new List<string>();
				}

				foreach (string subInstanceName in subInstanceNames)
				{
					// Each counter sub-instance becomes "instance:subInstance". For example,
					// SQLEXPRESS and tempdb give "SQLEXPRESS:tempdb".
					results.Add(new SQLServerMetadata
					{
						InstanceName = instanceName,
						ResourceName = string.Format("{0}:{1}", instanceName, subInstanceName)
					});
				}
			}

			return results;
		}

		/// <summary>
		/// A service named MSSQLSERVER stands for the default instance. Each service named
		/// MSSQL$&lt;name&gt; contributes &lt;name&gt;, so MSSQL$SQLEXPRESS gives SQLEXPRESS. The
		/// returned list is never null; a null service list throws instead.
		/// </summary>
		private IEnumerable<string> GetSQLServerInstanceNames()
		{
			IEnumerable<string> serviceNames = m_servicesInformationProvider.GetServiceNames();
			if (serviceNames == null )
			{
				throw new Exception("servicesInformationProvider.GetServiceNames returned no services");
			}

			List<string> sqlServerInstances = new List<string>();

			// The default instance, when present, is always placed first in the list.
			if (serviceNames.Contains("MSSQLSERVER"))
			{
				sqlServerInstances.Add("MSSQLSERVER");
			}

			// Substring(6) strips the six characters of the "MSSQL$" prefix.
			sqlServerInstances.AddRange((from e in serviceNames
										   where !string.IsNullOrEmpty(e) && e.StartsWith("MSSQL$")
										   select e.Substring(6)).ToList());

			return sqlServerInstances;
		}

		/// <summary>
		/// Returns an empty list when the query fails or matches nothing, so a WMI error looks the
		/// same as an instance with no databases.
		/// </summary>
		public IEnumerable<string> GetDatabaseNamesForSQLServerInstance(string instanceName)
		{			
			if (instanceName == null)
			{
				throw new ArgumentNullException("instanceName");
			}
			string nameSpace = @"root\cimv2";
			string queryString;

			if (instanceName == "MSSQLSERVER")
			{
				queryString = @"select Name from Win32_PerfFormattedData_MSSQLSERVER_SQLServerDatabases";	
			}
			else
			{
				// A named instance is upper-cased and embedded twice in the class name. For
				// example, sqlexpress gives
				// Win32_PerfFormattedData_MSSQLSQLEXPRESS_MSSQLSQLEXPRESSDatabases.
				queryString = String.Format(@"select Name from Win32_PerfFormattedData_MSSQL{0}_MSSQL{0}Databases", instanceName.ToUpper());
			}

			List<string> names = new List<string>();

			try
			{
				// The query targets the root\cimv2 namespace on the local machine.
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\{1}", "localhost", nameSpace));

				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
				using (ManagementObjectCollection collection = searcher.Get())
				{
					foreach (ManagementObject databaseObject in collection)
					{
						string databaseName = (string)databaseObject.GetPropertyValue("Name");
						if (databaseName != null)
						{
							names.Add(databaseName);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat("GetDatabaseNamesForSQLServerInstance caught an exception: HResult {0} message {1}", ex.HResult, ex.Message);
				// Names collected before the failure are discarded, so GetDatabases continues with
				// no databases for this instance rather than stopping.
				names.Clear();
			}

			return names;
		}

		/// <summary>
		/// The static logger is used only by GetDatabaseNamesForSQLServerInstance.
		/// </summary>
		private static ILog Log = LogManager.GetLogger(typeof(SQLServerInformationProvider));
	}
}

/*
 * Gathers wireless and download-speed readings for the digital experience feature and answers
 * metric and discovery requests for them. The constructor registers the instance with the worker
 * notification service, so that service must already be available from the service locator. On
 * each Start event from a non-discovery worker, it queries the connected wlan interfaces and
 * stores the result in a shared list. CollectMetric later reads only the first entry of that list.
 * Download speed instead comes from the shared download speed service, and nothing is returned
 * when the feature is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.Plugins;
using Aggregator.Agent.Core.SystemInfo;
using Aggregator.Agent.InformationProviders;
using Aggregator.Agent.Services;




namespace Aggregator.Agent.Plugins
{
	/// <summary>
	/// DEM plugin to fetch various aspects of network information (download speed, wifi speeds, wifi signal strength)
	/// </summary>
	public sealed class DemPlugin : IWorkerObserver, IPlugin
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(DemPlugin));

		/// <summary>
		/// Defaults to the collection worker; the setter lets the host reassign it.
		/// </summary>
		public Worker Assigned { get; set; } = Worker.Collection;

		/// <summary>
		/// Always replaced with a whole new list and never changed in place, so a reader sees
		/// either the old snapshot or the new one.
		/// </summary>
		private volatile List<WlanQueryResult> wlanInfo = new List<WlanQueryResult>();

		public void OnWorkEvent(WorkerEventArgs args)
		{
			// Events from the discovery worker are ignored, and so are all events while the
			// feature is disabled.
			if (!AgentContext.Current.DigitalExperience || Worker.Discovery == args.Worker)
			{
				return;
			}

			if (args.State == WorkerStateNotification.Start)
			{
				try
				{
					using (var wlanQuery = new WlanQuery())
					{
						// Disposing the query right after use releases it before the list is read
						// by CollectMetric.
						wlanInfo = wlanQuery.QueryConnectedInterfaces();
					}
					Log.DebugFormat("Found {0} connected wlan interfaces.", wlanInfo.Count);
				}
				catch (Exception e)
				{
					Log.ErrorFormat("WlanQuery caught an exception: {0}", e.Message);
					// Resetting to an empty list makes every wifi metric return null until a later
					// Start event succeeds.
					wlanInfo = new List<WlanQueryResult>();
				}
			}
		}

		public DemPlugin()
		{
			// Registration makes OnWorkEvent receive worker notifications from now on.
			ServiceLocator.Instance.GetService<IWorkerNotificationService>().Register(this);
		}


		public float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule)
		{
			if (!AgentContext.Current.DigitalExperience)
			{
				return null;
			}
			Log.DebugFormat("Collect metric {0}", pluginResource.ResourceTextKey);
			// Download speed is checked before the wlan list, so it can be reported even with no
			// wifi interface.
			if ("dem.downloadspeed" == pluginResource.ResourceTextKey)
			{

				return DownloadSpeedService.Instance.Latest;

			}

			if (!wlanInfo.Any())
			{
				Log.DebugFormat("Attempted to collect metric {0} but wlanInfo is empty", pluginResource.ResourceTextKey);
				return null;
			}

			// Only the first connected interface counts; with two adapters connected, the second
			// is never reported.
			WlanQueryResult wlanData = wlanInfo.First();

			switch (pluginResource.ResourceTextKey)
			{
				case "dem.wifi_signal_strength":
					{
						// The uint reading becomes a float through implicit conversion when
						// returned.
						uint? val = wlanData?.SignalQuality;
						if (!val.HasValue)
						{
							return null;
						}
						return val.Value;
					}
				case "dem.wifi_tx_rate":
					{
						uint? val = wlanData?.TransmissionRate;
						if (!val.HasValue)
						{
							return null;
						}
						return val.Value;
					}
				case "dem.wifi_rx_rate":
					{
						uint? val = wlanData?.ReceiveRate;
						if (!val.HasValue)
						{
							return null;
						}
						return val.Value;
					}

			}
			// Any key not handled above yields null, the same result as a missing reading.
			return null;
		}

		public Dictionary<string, object> Discover(PluginResource resource)
		{
			if (!AgentContext.Current.DigitalExperience)
			{
				// Throws instead of returning null, so callers can tell the feature is disabled
				// apart from an unknown resource.
				throw new InvalidOperationException("DEM not configured");
			}
			Log.DebugFormat("Performing discovery for {0}", resource.ResourceTextKey);
			var discoveryResults = new Dictionary<string, object>();

			switch (resource.ResourceTextKey)
			{
				case "dem.downloadspeed":
				case "dem.wifi_tx_rate":
				case "dem.wifi_rx_rate":
					{
						// No options, so return nothing
						return discoveryResults;
					}
				/* from the docs -> 
				 *
				 * Min and Max can be defined for network_utilization, cpu_utilization, mem_utilization, disk_utilization, dem.wifi_signal_strength
				 */
				case "dem.wifi_signal_strength":
					{
						// Only signal strength gets a range, 0 to 100, under the "min_max" key.
						discoveryResults.Add("min_max", new float [] {0f,100f});
						return discoveryResults;
					}
			}

			// Not a known resource
			return null;
		}

		public Dictionary<string, string> GetConfig(PluginResource pluginResource)
		{
			return new Dictionary<string,string>();
		}

		private ResourceMetadata[] GetOptions()
		{
			// Builds one metadata entry per stored interface, named by its SSID, from the same
			// snapshot CollectMetric uses.
			var options = new ResourceMetadata[wlanInfo.Count];
			int i = 0;
			foreach (WlanQueryResult results in wlanInfo)
			{
				options[i++] = new ResourceMetadata
				{
					ResourceName = results.SSID,
				};
			}
			return options;
		}
	}
}

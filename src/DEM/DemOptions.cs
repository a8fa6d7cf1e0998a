/*
 * Loads the "dem" configuration section into one shared instance: the ping timeout, the traceroute
 * hop limit and samples per hop, and the checker socket timeout. Each key is read with a built-in
 * default value passed alongside it.
 */
using Aggregator.Agent.Context;
using Aggregator.Agent.Extensions;

namespace Aggregator.Agent.DEM
{
	internal sealed class DemOptions
	{
		#region static members
		/// <summary>
		/// Built by the static initializer, so AgentContext.Current must already be usable the
		/// first time DemOptions is touched. The private setters mean the values are never re-read
		/// after that.
		/// </summary>
		private static DemOptions instance = new DemOptions();
		#endregion

		internal static DemOptions Instance
		{
			get { return instance; }
		}

		internal int PingTimeout { get; private set; }
		internal int TracerouteHopSamples { get; private set; }
		internal int TracerouteMaxTTL { get; private set; }
		internal double CheckerSocketTimeout { get; private set; }

		private DemOptions()
		{
			var section = AgentContext.Current.GetConfigSection("dem");

			PingTimeout = section.Get("PingTimeout", 3000);
			TracerouteMaxTTL = section.Get("TracerouteMaxTTL", 30);
			TracerouteHopSamples = section.Get("TracerouteHopSamples", 3);
			CheckerSocketTimeout = section.Get("CheckerSocketTimeout", 15d);
		}

	}
}

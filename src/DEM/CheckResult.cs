using System;

namespace Aggregator.Agent.DEM
{
	/// <summary>
	/// The result of checking some address
	/// </summary>
	public sealed class CheckResult
	{
		/// <summary>
		/// Identifier of an entry in the monitoring point list
		/// </summary>
		public long MonitorPointId { get; internal set; }
		
		/// <summary>
		/// The time stamp, when the check has started
		/// </summary>
		public DateTime StartTime { get; internal set; }
		
		/// <summary>
		/// The check result
		/// </summary>
		public float? Result { get; internal set; }
		
		/// <summary>
		/// The check duration, in seconds
		/// </summary>
		public double Duration { get; internal set; }
		
		/// <summary>
		/// Additional metadata, if the check produces some
		/// </summary>
		public string Metadata { get; internal set; }
	}
}

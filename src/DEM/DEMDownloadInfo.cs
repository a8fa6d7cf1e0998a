/*
 * Pairs a component update description, fixed at construction, with a download outcome that stays
 * unset until a caller assigns DownloadResult later.
 */
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Services;

namespace Aggregator.Agent.DEM
{
	public sealed class DEMDownloadInfo
	{
		public ComponentUpdateInfo Info { get; }
		public DownloadResult DownloadResult { get; set; }

		internal DEMDownloadInfo(ComponentUpdateInfo info)
		{
			Info = info;
		}
	}
}

/*
 * Builds logical-disk metadata for a performance counter instance name, flagging a network disk
 * only when DriveInfo reports DriveType.Network. The "_Total" aggregate, and any name that
 * DriveInfo rejects or fails on, get the same non-network record, so the method does not throw.
 */
using System;
using System.IO;

namespace Aggregator.Agent.InformationProviders
{
	class LogicalDiskInformationProvider
	{
		public LogicalDiskResourceMetadata GetDiskMetadata(string instanceName)
		{
			// "_Total" is not a drive letter, so it is answered before DriveInfo sees it.
			if (instanceName == "_Total")
			{
				return new LogicalDiskResourceMetadata
				{
					Name = instanceName,
					IsNetworkDisk = false,
					ResourceName = instanceName
				};
			}
			try
			{
				DriveInfo info = new DriveInfo(instanceName);
				bool isNetworkDisk = (info.DriveType == DriveType.Network);


				return new LogicalDiskResourceMetadata
				{
					Name = instanceName,
					IsNetworkDisk = isNetworkDisk,
					ResourceName = instanceName
				};

			}
			catch (Exception)
			{
				return new LogicalDiskResourceMetadata
				{
					Name = instanceName,
					IsNetworkDisk = false,
					ResourceName = instanceName
				};
			}
		}
	}
}

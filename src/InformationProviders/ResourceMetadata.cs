/*
 * Declares data-contract metadata types for monitored resources. Each type is keyed by
 * ResourceName plus its own fields, and each has value equality and hash codes built over those
 * fields. Each subclass hides the base Equals overload with its own typed version and overrides
 * Equals(object) to accept only its own type. The == and != operators are static, so the static
 * type of the operands picks which comparison runs.
 */
using System;
using System.Runtime.Serialization;

namespace Aggregator.Agent.InformationProviders
{

	[DataContract]
	public class ResourceMetadata : IEquatable<ResourceMetadata>
	{
		[DataMember(Name = "resource")]
		public string ResourceName { get; set; }

		/// <summary>
		/// Compares ResourceName only. The method is not virtual, so a call through a
		/// ResourceMetadata reference never reaches a subclass's typed Equals.
		/// </summary>
		public bool Equals(ResourceMetadata other)
		{
			return other != null && ResourceName == other.ResourceName;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ResourceMetadata);
		}

		public override int GetHashCode()
		{
			// Hashes ResourceName alone, which matches the single field that Equals compares.
			return ResourceName.GetHashCode();
		}

		public static bool operator ==(ResourceMetadata a, ResourceMetadata b)
		{
			// The casts to object force reference null checks instead of calling this operator
			// again. Two subclass instances held in ResourceMetadata variables land here and
			// compare only ResourceName.
			if ((object)a == null)
				return ((object)b == null);
			return a.Equals(b);
		}

		public static bool operator !=(ResourceMetadata a, ResourceMetadata b)
		{
			return !(a == b);
		}
	}

	[DataContract]
	public class ServiceResourceMetadata : ResourceMetadata, IEquatable<ServiceResourceMetadata>
	{
		/// <summary>
		/// A null ServiceName is left out of the serialized output. StartupType is always written,
		/// even when it is null.
		/// </summary>
		[DataMember(Name = "service", EmitDefaultValue = false)]
		public string ServiceName { get; set; }

		[DataMember(Name = "startup_type", EmitDefaultValue = true)]
		public string StartupType { get; set; }

		/// <summary>
		/// Requires ResourceName, StartupType and ServiceName all to match.
		/// </summary>
		new public bool Equals(ServiceResourceMetadata other)
		{
			return other != null && (
				ResourceName == other.ResourceName &&
				StartupType == other.StartupType &&
				ServiceName == other.ServiceName
				);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ServiceResourceMetadata);
		}

		public override int GetHashCode()
		{
			// StartupType is left out of the hash. Objects that are equal still hash alike,
			// because Equals also requires equal ResourceName and ServiceName.
			return Tuple.Create(ResourceName, ServiceName).GetHashCode();
		}

		public static bool operator ==(ServiceResourceMetadata a, ServiceResourceMetadata b)
		{
			if ((object)a == null)
				return ((object)b == null);
			return a.Equals(b);
		}

		public static bool operator !=(ServiceResourceMetadata a, ServiceResourceMetadata b)
		{
			return !(a == b);
		}

	}

	[DataContract]
	public class LogicalDiskResourceMetadata : ResourceMetadata, IEquatable<LogicalDiskResourceMetadata>
	{
		/// <summary>
		/// A null Name is omitted when serialized. is_network is always written, so false still
		/// appears.
		/// </summary>
		[DataMember(Name = "name", EmitDefaultValue = false)]
		public string Name { get; set; }

		[DataMember(Name = "is_network", EmitDefaultValue = true)]
		public bool IsNetworkDisk { get; set; }

		/// <summary>
		/// Requires Name, ResourceName and IsNetworkDisk all to match.
		/// </summary>
		new public bool Equals(LogicalDiskResourceMetadata other)
		{
			if (other == null)
			{
				return false;
			}
			return Name == other.Name && ResourceName == other.ResourceName && IsNetworkDisk == other.IsNetworkDisk;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as LogicalDiskResourceMetadata);
		}

		public override int GetHashCode()
		{
			// IsNetworkDisk is left out of the hash. This stays consistent with Equals, which
			// compares it as well.
			return Tuple.Create(Name, ResourceName).GetHashCode();
		}

		public static bool operator ==(LogicalDiskResourceMetadata a, LogicalDiskResourceMetadata b)
		{
			if ((object)a == null)
				return ((object)b == null);
			return a.Equals(b);
		}

		public static bool operator !=(LogicalDiskResourceMetadata a, LogicalDiskResourceMetadata b)
		{
			return !(a == b);
		}
	}

	[DataContract]
	public class SQLServerMetadata : ResourceMetadata, IEquatable<SQLServerMetadata>
	{
		[DataMember(Name = "instance")]
		public string InstanceName { get; set; }

		new public bool Equals(SQLServerMetadata obj)
		{
			// Requires InstanceName and ResourceName to match.
			return obj != null && InstanceName == obj.InstanceName && ResourceName == obj.ResourceName;
		}

		public override string ToString()
		{
			// For example, instance SQLEXPRESS with the same resource name renders as
			// "SqlServerMetadata: instance SQLEXPRESS resource SQLEXPRESS".
			return string.Format("SqlServerMetadata: instance {0} resource {1}", InstanceName, ResourceName);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SQLServerMetadata);
		}

		public override int GetHashCode()
		{
			return Tuple.Create(ResourceName, InstanceName).GetHashCode();
		}

		public static bool operator ==(SQLServerMetadata a, SQLServerMetadata b)
		{
			if ((object)a == null)
				return ((object)b == null);
			return a.Equals(b);
		}

		public static bool operator !=(SQLServerMetadata a, SQLServerMetadata b)
		{
			return !(a == b);
		}
	}
	[DataContract]
	public class SQLServerDatabaseMetadata : ResourceMetadata, IEquatable<SQLServerDatabaseMetadata>
	{

		[DataMember(Name = "instance")]
		public string InstanceName { get; set; }

		[DataMember(Name = "database")]
		public string DatabaseName { get; set; }

		new public bool Equals(SQLServerDatabaseMetadata other)
		{
			// Requires instance, database and resource names all to match. The hash below covers
			// the same three fields.
			return other != null && (InstanceName == other.InstanceName && DatabaseName == other.DatabaseName && ResourceName == other.ResourceName);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SQLServerDatabaseMetadata);
		}

		public override int GetHashCode()
		{
			return Tuple.Create(ResourceName, InstanceName, DatabaseName).GetHashCode();
		}

		public static bool operator ==(SQLServerDatabaseMetadata a, SQLServerDatabaseMetadata b)
		{
			if ((object)a == null)
				return ((object)b == null);
			return a.Equals(b);
		}

		public static bool operator !=(SQLServerDatabaseMetadata a, SQLServerDatabaseMetadata b)
		{
			return !(a == b);
		}
	}
}

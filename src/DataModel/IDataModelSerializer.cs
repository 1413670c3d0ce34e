using System;

namespace torneTec.HostCoreServer.DataModel
{
	/// <summary>
	/// Serializes a consistent data model.
	/// </summary>
	public interface IDataModelSerializer
	{
	}

	/// <summary>
	/// What the <see cref="DataModelSerializer"/> writes beside names and types.
	/// </summary>
	[Flags]
	public enum SerializingMode
	{
		/// <summary>
		/// Each mode is its own power of two, so modes combine; Enabled | Unit is 9.
		/// </summary>
		Enabled = 1,
		Tags = 2,
		ConsistentValues = 4,
		Unit = 8,
		ReadOnly = 16,
	}
}

using System;

namespace LorsaRa.Common.Aspects
{
	/// <summary>
	/// How a serialized member is stored back on reading.
	/// </summary>
	public enum StorageMode
	{
		/// <summary>
		/// The read items are added to the collection the member already holds.
		/// </summary>
		Add
	}

	/// <summary>
	/// Marks how a field or property is stored back when its object is read.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class SerializeModeAttribute : Attribute
	{
		public SerializeModeAttribute(StorageMode mode)
		{
			Mode = mode;
		}

		public StorageMode Mode { get; }
	}
}

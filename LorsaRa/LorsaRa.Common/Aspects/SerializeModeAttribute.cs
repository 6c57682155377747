using System;

namespace LorsaRa.Common.Aspects
{
	/// <summary>
	/// How a member is restored when its owner is read back.
	/// </summary>
	public enum StorageMode
	{
		/// <summary>
		/// The stored items are added to the collection that the owner already holds, rather than
		/// a new collection being put in its place.
		/// </summary>
		Add
	}

	/// <summary>
	/// Tells how the member is restored when its owner is read back.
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

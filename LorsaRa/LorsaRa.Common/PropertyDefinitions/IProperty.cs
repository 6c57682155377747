using System;
using System.Collections.Generic;

namespace LorsaRa.Common.PropertyDefinitions
{
	/// <summary>
	/// A property of objects of an owner type, read and written through the property object, with
	/// its metadata.
	/// </summary>
	public interface IProperty
	{
		/// <summary>
		/// The name of the property.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// The name under which the owner notifies changes of the property.
		/// </summary>
		string PropertyName { get; }

		/// <summary>
		/// The path of the property from the owner, such as "Geometry.Height" for a sub property.
		/// </summary>
		string Path { get; }

		Type OwnerType { get; }

		MetadataCollection Metadata { get; }

		/// <summary>
		/// The value of the property of <paramref name="owner"/>.
		/// </summary>
		object this[object owner] { get; set; }

		/// <summary>
		/// The value of the property of <paramref name="owner"/>; <paramref name="defaultValue"/>
		/// when the owner has none.
		/// </summary>
		object this[object owner, object defaultValue] => TryGetValue(owner, out object value) ? value : defaultValue;

		Type ValueType(object owner);

		bool IsReadOnly(object owner);

		object DefaultValue(object owner);

		/// <summary>
		/// The value of the property of <paramref name="owner"/>; false when the owner has none.
		/// </summary>
		bool TryGetValue(object owner, out object value);

		/// <summary>
		/// A copy of the property with metadata of its own, which starts with the metadata of this
		/// property.
		/// </summary>
		IProperty CloneWithForcedMetadata();
	}

	/// <summary>
	/// A property whose values are of type T.
	/// </summary>
	public interface IReadOnlyProperty<T> : IProperty
	{
	}

	/// <summary>
	/// A property whose values are of type T, meant to be written too.
	/// </summary>
	public interface IProperty<T> : IReadOnlyProperty<T>
	{
	}

	/// <summary>
	/// An object that tells which properties it has.
	/// </summary>
	public interface IHaveAvailableProperties
	{
		IEnumerable<IProperty> AvailableProperties { get; }
	}

	/// <summary>
	/// Tells the properties of objects.
	/// </summary>
	public interface IPropertyProvider
	{
		bool IsValid(object item);

		List<IProperty> PropertiesOf(object item);

		/// <summary>
		/// Raised when the properties of the items may have changed.
		/// </summary>
		event EventHandler NeedDoPropertiesOf;
	}
}

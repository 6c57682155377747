/*
 * Concrete properties built on PropertyBase, whose indexer asks GetIsReadOnly before SetValue and
 * reads through GetValue with throwing on, while TryGetValue reads with throwing off.
 * PropertyWithDescriptor reaches a .NET property by reflection, and DelegateProperty calls the
 * delegates it is given. SubProperty chains two properties: the Parent reads a value from the
 * owner, and the Child reads from that value. Owner returns the owner itself. SubProperty writes
 * the changed value back into the parent when that value is a struct.
 */
using System;
using System.Linq;
using System.Reflection;

namespace LorsaRa.Common.PropertyDefinitions
{
	/// <summary>
	/// A property of a .NET property of the owner type T, typed by it.
	/// </summary>
	public class PropertyWithDescriptor<T> : PropertyWithDescriptor, IProperty<T>
	{
		public PropertyWithDescriptor(string name, bool isWritable, MetadataCollection metadata = null)
			: base(typeof(T), name, isWritable, metadata)
		{
		}
	}

	/// <summary>
	/// A property of a .NET property of the owner type, read and written by reflection.
	/// </summary>
	public class PropertyWithDescriptor : Property
	{
		readonly bool _isWritable;
		/// <summary>
		/// Filled on the first read of PropertyInfo; when Find returns null, the null is stored, so
		/// the next read searches again.
		/// </summary>
		PropertyInfo _propertyInfo;

		public PropertyWithDescriptor(Type ownerType, string name, bool isWritable, MetadataCollection metadata = null)
			: base(name, null, ownerType, metadata)
		{
			ValidationHelper.ValidateNonNullArgument(ownerType, nameof(ownerType));
			_isWritable = isWritable;
		}

		/// <summary>
		/// The .NET property, looked up in the owner type, its bases and its interfaces.
		/// </summary>
		public PropertyInfo PropertyInfo => _propertyInfo ??= Find(OwnerType, Name);

		static PropertyInfo Find(Type type, string name)
		{
			const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
			// Walking the base chain also reaches non-public properties declared on a base type,
			// which a lookup on the derived type alone does not return.
			for (var t = type; t != null; t = t.BaseType)
			{
				// Indexers are skipped so a plain property is matched; FirstOrDefault takes the
				// first match rather than failing when a hidden base property shares the name.
				var property = t.GetProperties(flags).FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
				if (property != null)
				{
					return property;
				}
			}
			// Interfaces are searched only after the class chain finds nothing, as when the owner
			// type is itself an interface whose property is declared on a base interface.
			return type.GetInterfaces().Select(i => i.GetProperty(name)).FirstOrDefault(p => p != null);
		}

		PropertyInfo InfoFor(object owner)
		{
			// An owner of another type is served by the same name on its own runtime type, looked
			// up anew on each call; a null owner uses the cached info of the owner type.
			if (owner != null && !OwnerType.IsInstanceOfType(owner))
			{
				return Find(owner.GetType(), Name);
			}
			return PropertyInfo;
		}

		protected override bool GetIsReadOnly(object owner)
		{
			var info = InfoFor(owner);
			// GetSetMethod() returns only a public setter, so a property with a private setter
			// counts as read only even though Find accepts it.
			return !_isWritable || info == null || info.GetSetMethod() == null;
		}

		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			// A null owner yields no value rather than a reflection call on null.
			var info = owner == null ? null : InfoFor(owner);
			// GetMethod includes a non-public getter, so a property with a private getter is still
			// read.
			if (info == null || info.GetMethod == null)
			{
				if (throwExceptionIfNotFound)
				{
					throw new InvalidOperationException($"{owner?.GetType()} has no property {Name}.");
				}
				value = null;
				return false;
			}
			value = info.GetValue(owner);
			return true;
		}

		/// <summary>
		/// An owner without the property gets typeof(object) instead of null.
		/// </summary>
		protected override Type GetValueType(object owner) => InfoFor(owner)?.PropertyType ?? typeof(object);

		protected override void SetValue(object owner, object value)
		{
			var info = InfoFor(owner);
			if (info == null || info.GetSetMethod() == null)
			{
				throw new InvalidOperationException($"The property {Name} of {owner?.GetType()} cannot be written.");
			}
			info.SetValue(owner, value);
		}
	}

	/// <summary>
	/// A property whose value, value type, default and writing are given as delegates.
	/// </summary>
	public class DelegateProperty : Property
	{
		readonly Func<object, Type> _valueType;
		/// <summary>
		/// Item1 tells whether the owner has a value and Item2 is that value; a null tuple counts
		/// as no value.
		/// </summary>
		readonly Func<object, Tuple<bool, object>> _getValue;
		readonly Func<object, object> _defaultValue;
		readonly Action<object, object> _setValue;

		/// <param name="getValue">Tells whether the owner has a value and the value.</param>
		/// <param name="setValue">Writes the value; null for a read only property.</param>
		public DelegateProperty(string name, Type ownerType, Func<object, Type> valueType, Func<object, Tuple<bool, object>> getValue,
			Func<object, object> defaultValue, Action<object, object> setValue, MetadataCollection metadata = null)
			: base(name, null, ownerType, metadata)
		{
			ValidationHelper.ValidateNonNullArgument(valueType, nameof(valueType));
			ValidationHelper.ValidateNonNullArgument(getValue, nameof(getValue));
			_valueType = valueType;
			_getValue = getValue;
			_defaultValue = defaultValue;
			_setValue = setValue;
		}

		/// <summary>
		/// This replaces the zero value Property gives for value types: without a default delegate
		/// an int property defaults to null, not 0.
		/// </summary>
		protected override object GetDefaultValue(object owner) => _defaultValue?.Invoke(owner);

		/// <summary>
		/// The same answer holds for every owner.
		/// </summary>
		protected override bool GetIsReadOnly(object owner) => _setValue == null;

		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			var result = _getValue(owner);
			if (result == null || !result.Item1)
			{
				if (throwExceptionIfNotFound)
				{
					throw new InvalidOperationException($"{owner?.GetType()} has no property {Name}.");
				}
				value = null;
				return false;
			}
			value = result.Item2;
			return true;
		}

		protected override Type GetValueType(object owner) => _valueType(owner);

		protected override void SetValue(object owner, object value)
		{
			if (_setValue == null)
			{
				throw new InvalidOperationException($"The property {Name} is read only.");
			}
			_setValue(owner, value);
		}
	}

	/// <summary>
	/// The property <see cref="Child"/> of the value of the property <see cref="Parent"/>, named by
	/// their dotted names ("Supplier.Name"). Writing a sub property of a value type writes the
	/// changed value back into the parent.
	/// </summary>
	public class SubProperty : PropertyBase
	{
		/// <summary>
		/// The name joins both names, so parent "Supplier" and child "Name" give "Supplier.Name";
		/// without given metadata the sub property starts from the child's metadata.
		/// </summary>
		public SubProperty(IProperty parent, IProperty child, MetadataCollection metadata = null)
			: base(metadata ?? new MetadataCollection(child?.Metadata), $"{parent?.Name}.{child?.Name}")
		{
			ValidationHelper.ValidateNonNullArgument(parent, nameof(parent));
			ValidationHelper.ValidateNonNullArgument(child, nameof(child));
			Parent = parent;
			Child = child;
		}

		public IProperty Parent { get; }

		public IProperty Child { get; }

		/// <summary>
		/// The owner raises changes under the parent's name, so a change of the parent refreshes
		/// the sub property.
		/// </summary>
		public override string PropertyName => Parent.PropertyName;

		public override string Path => Parent.Path + "." + Child.Path;

		protected override Type GetOwnerType() => Parent.OwnerType;

		/// <summary>
		/// A missing parent value becomes null, which the members below treat as no value.
		/// </summary>
		object ParentValue(object owner) => Parent.TryGetValue(owner, out object value) ? value : null;

		protected override object GetDefaultValue(object owner) => Child.DefaultValue(ParentValue(owner));

		protected override bool GetIsReadOnly(object owner)
		{
			object parentValue = ParentValue(owner);
			if (parentValue == null || Child.IsReadOnly(parentValue))
			{
				return true;
			}
			// A struct parent value is changed in a copy that must be written back through Parent,
			// so it needs a writable parent; a class instance is changed in place.
			return parentValue.GetType().IsValueType && Parent.IsReadOnly(owner);
		}

		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			object parentValue = ParentValue(owner);
			if (parentValue != null && Child.TryGetValue(parentValue, out value))
			{
				return true;
			}
			if (throwExceptionIfNotFound)
			{
				throw new InvalidOperationException($"{owner?.GetType()} has no property {Path}.");
			}
			value = null;
			return false;
		}

		protected override Type GetValueType(object owner)
		{
			object parentValue = ParentValue(owner);
			// The child is asked with the actual parent value, whose runtime type may differ from
			// the child's owner type.
			return parentValue == null ? Child.ValueType(null) : Child.ValueType(parentValue);
		}

		protected override void SetValue(object owner, object value)
		{
			object parentValue = ParentValue(owner);
			if (parentValue == null)
			{
				throw new InvalidOperationException($"{owner?.GetType()} has no value of {Parent.Path}.");
			}
			// The boxed parent value is changed here; for a struct, such as a Size whose Width is
			// set, only this box changes until it is written back.
			Child[parentValue] = value;
			if (parentValue.GetType().IsValueType)
			{
				// Writes the changed box into the owner; without this a struct's change would be
				// lost.
				Parent[owner] = parentValue;
			}
		}

	}

	/// <summary>
	/// A property whose value is its owner itself, so that a property view shows the owner's
	/// properties gathered under one name.
	/// </summary>
	public class Owner : PropertyBase
	{
		public Owner(string name, MetadataCollection metadata = null)
			: base(metadata, name)
		{
		}

		protected override Type GetOwnerType() => typeof(object);

		/// <summary>
		/// The default is the owner itself, matching the value.
		/// </summary>
		protected override object GetDefaultValue(object owner) => owner;

		protected override bool GetIsReadOnly(object owner) => true;

		/// <summary>
		/// Succeeds for every owner, null included, giving the owner as the value.
		/// </summary>
		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			value = owner;
			return true;
		}

		/// <summary>
		/// The runtime type of the owner, so a property view shows that type's properties.
		/// </summary>
		protected override Type GetValueType(object owner) => owner?.GetType() ?? typeof(object);

		protected override void SetValue(object owner, object value)
		{
			throw new InvalidOperationException($"The property {Name} is its owner and cannot be set.");
		}
	}
}

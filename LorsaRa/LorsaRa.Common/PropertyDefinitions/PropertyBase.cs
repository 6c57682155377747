using System;

namespace LorsaRa.Common.PropertyDefinitions
{
	/// <summary>
	/// Base of properties: derived classes tell the value, its type, the default and whether it
	/// can be written.
	/// </summary>
	public abstract class PropertyBase : IProperty
	{
		protected PropertyBase(MetadataCollection metadata, string name)
		{
			ValidationHelper.ValidateNonNullOrEmptyArgument(name, nameof(name));
			Metadata = metadata ?? new MetadataCollection();
			Name = name;
		}

		public string Name { get; }

		public virtual string PropertyName => Name;

		public virtual string Path => Name;

		public Type OwnerType => GetOwnerType();

		public MetadataCollection Metadata { get; private set; }

		public object this[object owner]
		{
			get
			{
				GetValue(owner, out object value, true);
				return value;
			}
			set
			{
				if (GetIsReadOnly(owner))
				{
					throw new InvalidOperationException($"The property {Name} of {owner} is read only.");
				}
				SetValue(owner, value);
			}
		}

		public Type ValueType(object owner) => GetValueType(owner);

		public bool IsReadOnly(object owner) => GetIsReadOnly(owner);

		public object DefaultValue(object owner) => GetDefaultValue(owner);

		public bool TryGetValue(object owner, out object value) => GetValue(owner, out value, false);

		/// <summary>
		/// True when the change <paramref name="e"/> of an owner may change the value of the
		/// property: a change of its property name or of all properties.
		/// </summary>
		public virtual bool ShouldUpdateItemPropertyValue(EventArgs e)
		{
			string name = Events.Helper.PropertyName(e);
			return string.IsNullOrEmpty(name) || name == PropertyName || name.StartsWith(PropertyName + ".", StringComparison.Ordinal);
		}

		public virtual IProperty CloneWithForcedMetadata()
		{
			var clone = (PropertyBase)MemberwiseClone();
			clone.Metadata = new MetadataCollection(Metadata);
			return clone;
		}

		protected abstract object GetDefaultValue(object owner);

		protected abstract bool GetIsReadOnly(object owner);

		protected abstract Type GetOwnerType();

		/// <summary>
		/// The value of the property of <paramref name="owner"/>; when the owner has none, throws
		/// or returns false as <paramref name="throwExceptionIfNotFound"/> tells.
		/// </summary>
		protected abstract bool GetValue(object owner, out object value, bool throwExceptionIfNotFound);

		protected abstract Type GetValueType(object owner);

		protected abstract void SetValue(object owner, object value);

		public override string ToString() => Name;
	}

	/// <summary>
	/// A property of a given owner type; derived classes read and write the value.
	/// </summary>
	public abstract class Property : PropertyBase
	{
		readonly Type _ownerType;
		readonly string _path;

		protected Property(string name, string path, Type ownerType, MetadataCollection metadata)
			: base(metadata, name)
		{
			_ownerType = ownerType;
			_path = path;
		}

		public override string Path => _path ?? Name;

		protected override Type GetOwnerType() => _ownerType;

		protected override object GetDefaultValue(object owner)
		{
			Type type = GetValueType(owner);
			return type != null && type.IsValueType ? System.Activator.CreateInstance(type) : null;
		}

		protected override bool GetIsReadOnly(object owner) => false;
	}
}

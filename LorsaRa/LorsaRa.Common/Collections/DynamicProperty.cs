using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// A property whose values are held by <see cref="DynamicProperties"/> objects rather than by
	/// fields: registered once under its name, with a default value and metadata.
	/// </summary>
	public partial class DynamicProperty
	{
		#region Nested types

		/// <summary>
		/// Reads a stored value as the owner sees it.
		/// </summary>
		public delegate object CoerceReadValueDelegate(object owner, object value);

		/// <summary>
		/// Checks or adjusts a value before it is stored; throws for a value that must not be stored.
		/// </summary>
		public delegate object CoerceWriteValueDelegate(object owner, object value);

		/// <summary>
		/// What a clone of the owner gets of the value.
		/// </summary>
		public enum CloneBehaviorModes
		{
			/// <summary>A clone of the value when it can be cloned, the value itself otherwise.</summary>
			Clone,
			/// <summary>As <see cref="Clone"/>.</summary>
			CloneFast,
			/// <summary>The value itself.</summary>
			Reference,
			/// <summary>The value itself.</summary>
			ReferenceCopy,
			/// <summary>The value itself.</summary>
			ReferenceHolder,
			/// <summary>The value itself.</summary>
			Referred,
			/// <summary>The value itself.</summary>
			Share,
			/// <summary>The value itself.</summary>
			ShallowCopy,
			/// <summary>The value itself; the clone keeps it as long as it is the source's value.</summary>
			Inherit,
			/// <summary>No value: the clone reads the default.</summary>
			DoNotClone,
			/// <summary>No value: the clone reads the default.</summary>
			Ignore,
			/// <summary>No value unless the value is the default value.</summary>
			IgnoreIfNotSame,
			/// <summary>The value itself, a mark that the owner resets on the source and the clone when done.</summary>
			Reset,
			/// <summary>A new instance of the value's type.</summary>
			CreateNew,
			/// <summary>A new instance of the value's type.</summary>
			InitWithNewValue,
		}

		#endregion

		static readonly List<DynamicProperty> _registered = new List<DynamicProperty>();
		static readonly object _unsetValue = new UnsetValueType();

		readonly Dictionary<string, DynamicProperty> _contextProperties = new Dictionary<string, DynamicProperty>();
		IProperty _property;

		protected DynamicProperty(string name, Type valueType, Type ownerType, object defaultValue, bool isUnset,
			bool isInheritable, CoerceReadValueDelegate coerceReadValue, CoerceWriteValueDelegate coerceWriteValue, bool isReadOnly, MetadataCollection metadata)
		{
			ValidationHelper.ValidateNonNullOrEmptyArgument(name, nameof(name));
			ValidationHelper.ValidateNonNullArgument(valueType, nameof(valueType));
			Name = name;
			ValueType = valueType;
			OwnerType = ownerType ?? typeof(DynamicProperties);
			IsUnset = isUnset;
			DefaultValue = isUnset ? _unsetValue : defaultValue;
			IsInheritable = isInheritable;
			CoerceReadValue = coerceReadValue;
			CoerceWriteValue = coerceWriteValue;
			IsReadOnly = isReadOnly;
			Metadata = metadata ?? new MetadataCollection();
			DefaultContextProperty = this;
			SerializeValue = true;
			CloneBehavior = CloneBehaviorModes.Clone;
		}

		#region Properties

		public string Name { get; }

		public Type ValueType { get; }

		/// <summary>
		/// The type that registered the property.
		/// </summary>
		public Type OwnerType { get; }

		/// <summary>
		/// The value read where none is set; <see cref="UnsetValue"/> for properties registered unset.
		/// </summary>
		public object DefaultValue { get; private set; }

		/// <summary>
		/// True for properties registered without a default value.
		/// </summary>
		public bool IsUnset { get; }

		/// <summary>
		/// True when an owner without a value reads the value of its parent.
		/// </summary>
		public bool IsInheritable { get; }

		public bool IsReadOnly { get; }

		public MetadataCollection Metadata { get; }

		public CoerceReadValueDelegate CoerceReadValue { get; }

		public CoerceWriteValueDelegate CoerceWriteValue { get; }

		/// <summary>
		/// False keeps the value out of the saved data.
		/// </summary>
		public bool SerializeValue { get; set; }

		/// <summary>
		/// What a clone of the owner gets of the value.
		/// </summary>
		public CloneBehaviorModes CloneBehavior { get; set; }

		/// <summary>
		/// The property this one is a context copy of (<see cref="ForContext"/>); the property
		/// itself when it is none.
		/// </summary>
		public DynamicProperty DefaultContextProperty { get; private set; }

		/// <summary>
		/// The context of a context copy, null otherwise.
		/// </summary>
		public string Context { get; private set; }

		/// <summary>
		/// The property as a <see cref="IProperty"/> of the objects that hold its values.
		/// </summary>
		public IProperty Property => _property ??= this as IProperty ?? new DynamicPropertyProperty(this);

		/// <summary>
		/// Marks a value that is not set.
		/// </summary>
		public static object UnsetValue => _unsetValue;

		/// <summary>
		/// The registered properties.
		/// </summary>
		public static IEnumerable<DynamicProperty> RegisteredProperties
		{
			get
			{
				lock (_registered)
				{
					return _registered.ToArray();
				}
			}
		}

		#endregion

		/// <summary>
		/// Raised when the value changes on any owner; the sender is the owner. Handlers may take
		/// the change as any of the property changed event arguments it derives from.
		/// </summary>
		public event EventHandler<DynamicProperties.PropertyChangedEventArgs> PropertyChanged;

		internal void OnPropertyChanged(object owner, DynamicProperties.PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke(owner, e);
			if (DefaultContextProperty != this)
			{
				DefaultContextProperty.OnPropertyChanged(owner, e);
			}
		}

		#region Methods

		public static bool IsUnsetValue(object value) => ReferenceEquals(value, _unsetValue);

		/// <summary>
		/// Replaces the value read where none is set.
		/// </summary>
		public void SetDefaultValue(object value)
		{
			DefaultValue = value;
		}

		/// <summary>
		/// The copy of this property for <paramref name="context"/>, such as a computation mode: it
		/// holds the value of this property that belongs to the context.
		/// </summary>
		public DynamicProperty ForContext(object context)
		{
			string key = context?.ToString();
			if (string.IsNullOrEmpty(key))
			{
				return this;
			}
			var root = DefaultContextProperty;
			lock (root._contextProperties)
			{
				if (!root._contextProperties.TryGetValue(key, out DynamicProperty property))
				{
					property = new DynamicProperty(root.Name + "[" + key + "]", root.ValueType, root.OwnerType, root.IsUnset ? null : root.DefaultValue, root.IsUnset,
						root.IsInheritable, root.CoerceReadValue, root.CoerceWriteValue, root.IsReadOnly, new MetadataCollection(root.Metadata))
					{
						DefaultContextProperty = root,
						Context = key,
						SerializeValue = root.SerializeValue,
						CloneBehavior = root.CloneBehavior,
					};
					root._contextProperties.Add(key, property);
				}
				return property;
			}
		}

		/// <summary>
		/// The registered property <paramref name="name"/>, the one registered by
		/// <paramref name="ownerType"/> or its bases first; when there is none, with
		/// <paramref name="registerIfNotFound"/> a new property of any value for
		/// <paramref name="ownerType"/>, else null or an exception.
		/// </summary>
		public static DynamicProperty FromName(string name, Type ownerType, bool throwExceptionIfNotFound, bool registerIfNotFound)
		{
			return FromName(name, ownerType, throwExceptionIfNotFound && !registerIfNotFound)
				?? (registerIfNotFound ? Register(name, typeof(object), ownerType, null) : null);
		}

		/// <summary>
		/// The registered property <paramref name="name"/>, the one registered by
		/// <paramref name="ownerType"/> or its bases first; null or an exception when there is none.
		/// </summary>
		public static DynamicProperty FromName(string name, Type ownerType, bool throwExceptionIfNotFound)
		{
			DynamicProperty found = null;
			lock (_registered)
			{
				foreach (var property in _registered)
				{
					if (property.Name != name)
					{
						continue;
					}
					if (ownerType != null && property.OwnerType.IsAssignableFrom(ownerType))
					{
						found = property;
						break;
					}
					found ??= property;
				}
			}
			if (found == null && name != null && name.EndsWith("]"))
			{
				int open = name.IndexOf('[');
				if (open > 0)
				{
					found = FromName(name.Substring(0, open), ownerType, false)?.ForContext(name.Substring(open + 1, name.Length - open - 2));
				}
			}
			if (found == null && throwExceptionIfNotFound)
			{
				throw new KeyNotFoundException($"No dynamic property {name} is registered.");
			}
			return found;
		}

		/// <summary>
		/// <paramref name="value"/> as the property stores it: checked by the write coercion and
		/// converted to the value type.
		/// </summary>
		internal object CoerceForWrite(object owner, object value)
		{
			if (CoerceWriteValue != null)
			{
				value = CoerceWriteValue(owner, value);
			}
			if (value != null && !IsUnsetValue(value) && !ValueType.IsInstanceOfType(value))
			{
				value = ConvertValue(value);
			}
			return value;
		}

		object ConvertValue(object value)
		{
			var method = typeof(XML.Helper).GetMethod(nameof(XML.Helper.TryConvert)).MakeGenericMethod(ValueType);
			var args = new object[] { value, null };
			return (bool)method.Invoke(null, args) ? args[1] : value;
		}

		public override string ToString() => Name;

		#endregion

		#region Registering

		static T Add<T>(T property, bool register)
			where T : DynamicProperty
		{
			if (register)
			{
				lock (_registered)
				{
					_registered.Add(property);
				}
			}
			return property;
		}

		/// <summary>
		/// Registers a property of values of type T.
		/// </summary>
		/// <param name="name">The name, unique among the properties of the owner type.</param>
		/// <param name="defaultValue">The value read where none is set.</param>
		/// <param name="isInheritable">True when an owner without a value reads its parent's value.</param>
		/// <param name="coerceWriteValueCallback">Checks or adjusts a value before it is stored.</param>
		/// <param name="jobTransferable">True when the value is handed to computation jobs.</param>
		/// <param name="appHasToBeRestartedAfterSettingChange">True when a change of the setting takes effect at the next start.</param>
		/// <param name="register">False keeps the property from being found by its name.</param>
		/// <param name="isMutallyInclusive">True when the value is shared by items edited together.</param>
		/// <param name="cacheMetadata">True when editors may keep the metadata.</param>
		/// <param name="needsLayout">True when a change of the value changes the layout of its views.</param>
		/// <param name="writable">False makes the property read only.</param>
		/// <param name="DefaultValueMainUnset">True registers the property without a default value.</param>
		/// <param name="CoerceWriteValue">Checks or replaces the written values; it is given the owner,
		/// the property, the new and the old value, and returns the value to store.</param>
		public static DynamicProperty<T> Register<T>(string name, T defaultValue = default, bool isInheritable = false, CoerceWriteValueDelegate coerceWriteValueCallback = null,
			bool jobTransferable = false, bool appHasToBeRestartedAfterSettingChange = false, bool register = true, bool isMutallyInclusive = false,
			bool cacheMetadata = false, bool needsLayout = false, bool writable = true, bool DefaultValueMainUnset = false,
			Func<object, DynamicProperty, object, object, object> CoerceWriteValue = null)
		{
			DynamicProperty<T> property = null;
			if (CoerceWriteValue != null)
			{
				coerceWriteValueCallback = (owner, value) => CoerceWriteValue(owner, property, value, (owner as DynamicProperties)?.GetValueFast(property, false));
			}
			property = Register<T>(name, typeof(DynamicProperties), defaultValue, isInheritable, coerceWriteValueCallback, jobTransferable, appHasToBeRestartedAfterSettingChange,
				register, isMutallyInclusive, cacheMetadata, needsLayout, writable, DefaultValueMainUnset: DefaultValueMainUnset);
			return property;
		}

		/// <summary>
		/// Registers a property of values of type T for <paramref name="ownerType"/>.
		/// </summary>
		public static DynamicProperty<T> Register<T>(string name, Type ownerType, T defaultValue, bool isInheritable = false, CoerceWriteValueDelegate coerceWriteValueCallback = null,
			bool jobTransferable = false, bool appHasToBeRestartedAfterSettingChange = false, bool register = true, bool isMutallyInclusive = false,
			bool cacheMetadata = false, bool needsLayout = false, bool writable = true, bool serializeValue = true, bool DefaultValueMainUnset = false)
		{
			return Add(new DynamicProperty<T>(name, ownerType, defaultValue, DefaultValueMainUnset, isInheritable, null, coerceWriteValueCallback, !writable, null)
			{
				JobTransferable = jobTransferable,
				AppHasToBeRestartedAfterSettingChange = appHasToBeRestartedAfterSettingChange,
				IsMutallyInclusive = isMutallyInclusive,
				NeedsLayout = needsLayout,
				SerializeValue = serializeValue,
			}, register);
		}

		/// <summary>
		/// Registers a property of values of type T for <paramref name="ownerType"/>, with coercions.
		/// </summary>
		public static DynamicProperty<T> Register<T>(string name, Type ownerType, T defaultValue, bool isReadOnly, bool isInheritable,
			CoerceReadValueDelegate coerceReadValueCallback, CoerceWriteValueDelegate coerceWriteValueCallback)
		{
			return Add(new DynamicProperty<T>(name, ownerType, defaultValue, false, isInheritable, coerceReadValueCallback, coerceWriteValueCallback, isReadOnly, null), true);
		}

		/// <summary>
		/// Registers a property of values of <paramref name="valueType"/> for <paramref name="ownerType"/>.
		/// </summary>
		public static DynamicProperty Register(string name, Type valueType, Type ownerType, DynamicPropertyMetadata metadata)
		{
			return Add(new DynamicProperty(name, valueType, ownerType, metadata?.DefaultValue ?? Default(valueType), false, false,
				metadata?.CoerceReadValueCallback, metadata?.CoerceWriteValueCallback, false, null), true);
		}

		/// <summary>
		/// Registers a property of values of <paramref name="valueType"/> that any
		/// <see cref="DynamicProperties"/> can hold, declared by <paramref name="ownerType"/>.
		/// </summary>
		public static DynamicProperty RegisterAttached(string name, Type valueType, Type ownerType, DynamicPropertyMetadata metadata)
		{
			return Register(name, valueType, ownerType, metadata);
		}

		/// <summary>
		/// Registers a property of values of type T without a default value: an owner without a
		/// value reads <see cref="UnsetValue"/>.
		/// </summary>
		/// <param name="displayed">Kept for the callers that tell it; the property is shown anyway, read only
		/// and in the node factory only where its caller makes it so.</param>
		/// <param name="isInheritable">True when an owner without a value reads its parent's value.</param>
		/// <param name="exportable">False keeps the value out of exports.</param>
		/// <param name="userEditable">False keeps the user from editing the value.</param>
		/// <param name="readOnly">True makes the property read only.</param>
		/// <param name="serializeValue">False keeps the value out of the saved data.</param>
		/// <param name="DefaultValueMainUnset">Kept for the callers that tell it; the property has no default anyway.</param>
		public static DynamicProperty<T> RegisterUnset<T>(string name, Type ownerType = null, bool displayed = true, bool isInheritable = false,
			CoerceWriteValueDelegate coerceWriteValueCallback = null, bool jobTransferable = false, bool appHasToBeRestartedAfterSettingChange = false,
			bool exportable = true, bool userEditable = true, bool readOnly = false, bool serializeValue = true, bool DefaultValueMainUnset = true)
		{
			var property = Add(new DynamicProperty<T>(name, ownerType, default, true, isInheritable, null, coerceWriteValueCallback, readOnly, null)
			{
				JobTransferable = jobTransferable,
				AppHasToBeRestartedAfterSettingChange = appHasToBeRestartedAfterSettingChange,
				SerializeValue = serializeValue,
			}, true);
			if (!userEditable)
			{
				LorsaRa.Common.Metadata.IsReadOnly[property.Metadata] = true;
			}
			return property;
		}

		/// <summary>
		/// Registers a property of values of type T with its display name, group and quality.
		/// </summary>
		/// <param name="name">The name of the property.</param>
		/// <param name="defaultValue">The value read where none is set.</param>
		/// <param name="isInheritable">True when an owner without a value reads its parent's value.</param>
		/// <param name="displayName">The display name: a text, a resource value or a multi culture text.</param>
		/// <param name="group">The group: a text, a resource value or a multi culture text.</param>
		/// <param name="quality">The quality of the value, null for none.</param>
		/// <param name="numberFormat">The format of the value, null for the default.</param>
		public static DynamicProperty<T> RegisterInitilized<T>(string name, T defaultValue, bool isInheritable, object displayName, object group, object quality = null, string numberFormat = null)
		{
			var property = Register<T>(name, defaultValue, isInheritable);
			LorsaRa.Common.Metadata.Name[property.Metadata] = displayName;
			LorsaRa.Common.Metadata.Group[property.Metadata] = group;
			if (quality != null)
			{
				SetQuality(property.Metadata, quality);
			}
			if (numberFormat != null)
			{
				LorsaRa.Common.Metadata.NumberFormat[property.Metadata] = numberFormat;
			}
			return property;
		}

		static partial void SetQuality(MetadataCollection metadata, object quality);

		/// <summary>
		/// A write coercion that accepts the values that compare with <paramref name="limit"/> as
		/// <paramref name="comparison"/> tells and throws for the others.
		/// </summary>
		public static CoerceWriteValueDelegate CoerceWriteValidate<T>(T limit, ComparisonOperators comparison)
			where T : IComparable<T>
		{
			return (owner, value) =>
			{
				if (value is T typed && !LorsaRa.Common.Helper.CompareValues(typed, limit, comparison))
				{
					throw new ArgumentOutOfRangeException(nameof(value), value, $"The value must be {comparison} {limit}.");
				}
				return value;
			};
		}

		static object Default(Type type) => type.IsValueType ? System.Activator.CreateInstance(type) : null;

		#endregion

		#region Flags

		public bool JobTransferable { get; protected set; }

		public bool AppHasToBeRestartedAfterSettingChange { get; protected set; }

		public bool IsMutallyInclusive { get; protected set; }

		public bool NeedsLayout { get; protected set; }

		#endregion

		sealed class UnsetValueType
		{
			public override string ToString() => "{Unset}";
		}
	}

	/// <summary>
	/// A dynamic property with values of type T that holders read typed.
	/// </summary>
	public interface IReadOnlyDynamicProperty<T> : IReadOnlyProperty<T>
	{
		/// <summary>
		/// The property as a <see cref="IProperty"/> of the objects that hold its values.
		/// </summary>
		IProperty Property { get; }
	}

	/// <summary>
	/// A dynamic property with values of type T; it is itself the <see cref="IProperty"/> of the
	/// objects that hold its values.
	/// </summary>
	public class DynamicProperty<T> : DynamicProperty, IReadOnlyDynamicProperty<T>, IProperty<T>
	{
		readonly DynamicPropertyProperty _adapter;

		protected internal DynamicProperty(string name, Type ownerType, T defaultValue, bool isUnset, bool isInheritable,
			CoerceReadValueDelegate coerceReadValue, CoerceWriteValueDelegate coerceWriteValue, bool isReadOnly, MetadataCollection metadata)
			: base(name, typeof(T), ownerType, defaultValue, isUnset, isInheritable, coerceReadValue, coerceWriteValue, isReadOnly, metadata)
		{
			_adapter = new DynamicPropertyProperty(this);
		}

		string IProperty.PropertyName => Name;

		string IProperty.Path => Name;

		object IProperty.this[object owner]
		{
			get => _adapter[owner];
			set => _adapter[owner] = value;
		}

		Type IProperty.ValueType(object owner) => ValueType;

		bool IProperty.IsReadOnly(object owner) => IsReadOnly;

		object IProperty.DefaultValue(object owner) => _adapter.DefaultValue(owner);

		bool IProperty.TryGetValue(object owner, out object value) => _adapter.TryGetValue(owner, out value);

		IProperty IProperty.CloneWithForcedMetadata() => _adapter.CloneWithForcedMetadata();
	}

	/// <summary>
	/// The default value and the coercions of a property registered with its value type.
	/// </summary>
	public class DynamicPropertyMetadata
	{
		public DynamicPropertyMetadata(object defaultValue = null, DynamicProperty.CoerceReadValueDelegate coerceReadValueCallback = null,
			DynamicProperty.CoerceWriteValueDelegate coerceWriteValueCallback = null)
		{
			DefaultValue = defaultValue;
			CoerceReadValueCallback = coerceReadValueCallback;
			CoerceWriteValueCallback = coerceWriteValueCallback;
		}

		public object DefaultValue { get; private set; }

		public DynamicProperty.CoerceReadValueDelegate CoerceReadValueCallback { get; }

		public DynamicProperty.CoerceWriteValueDelegate CoerceWriteValueCallback { get; }
	}

	/// <summary>
	/// A <see cref="DynamicProperty"/> as a <see cref="IProperty"/> of the objects that hold its
	/// values; it shares the metadata of the dynamic property.
	/// </summary>
	public class DynamicPropertyProperty : PropertyBase
	{
		public DynamicPropertyProperty(DynamicProperty property)
			: base(property.Metadata, property.Name)
		{
			DynamicProperty = property;
		}

		public DynamicProperty DynamicProperty { get; }

		static DynamicProperties Holder(object owner) => owner as DynamicProperties ?? (owner as IHaveDynamicProperties)?.DP;

		protected override object GetDefaultValue(object owner)
		{
			object value = DynamicProperty.DefaultValue;
			return DynamicProperty.IsUnsetValue(value) ? null : value;
		}

		protected override bool GetIsReadOnly(object owner) => DynamicProperty.IsReadOnly;

		protected override Type GetOwnerType() => DynamicProperty.OwnerType;

		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			var holder = Holder(owner);
			if (holder == null)
			{
				if (throwExceptionIfNotFound)
				{
					throw new InvalidOperationException($"{owner?.GetType()} holds no dynamic properties.");
				}
				value = null;
				return false;
			}
			value = holder.GetValue(DynamicProperty, true);
			if (DynamicProperty.IsUnsetValue(value))
			{
				value = null;
			}
			return true;
		}

		protected override Type GetValueType(object owner) => DynamicProperty.ValueType;

		protected override void SetValue(object owner, object value)
		{
			var holder = Holder(owner) ?? throw new InvalidOperationException($"{owner?.GetType()} holds no dynamic properties.");
			holder.SetValue(DynamicProperty, value);
		}
	}
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// An object that holds values of <see cref="DynamicProperty"/> objects.
	/// </summary>
	public interface IHaveDynamicProperties
	{
		DynamicProperties DP { get; }
	}

	/// <summary>
	/// Holds the values of dynamic properties. A property without a value reads the value of the
	/// inheritance parent when it is inheritable, and its default otherwise.
	/// </summary>
	public partial class DynamicProperties : NotifyPropertyChange, IHaveDynamicProperties, IHaveAvailableProperties, ISerializable
	{
		/// <summary>
		/// The prefix of the names under which the values are saved.
		/// </summary>
		internal const string SerializationPrefix = "@";

		static readonly HashSet<string> _obsoleteProperties = new HashSet<string>();

		Dictionary<DynamicProperty, object> _values = new Dictionary<DynamicProperty, object>();

		public DynamicProperties()
		{
		}

		#region Properties

		public DynamicProperties DP => this;

		/// <summary>
		/// The names of properties no longer registered whose saved values are skipped silently.
		/// </summary>
		public static ICollection<string> ObsoleteProperties => _obsoleteProperties;

		/// <summary>
		/// The properties with a value set on this object; read as the extension property
		/// Properties (<see cref="Helper"/>), so that in the classes derived from this one the
		/// name Properties still finds their Properties namespace.
		/// </summary>
		internal DynamicProperty[] GetProperties()
		{
			lock (_values)
			{
				return _values.Keys.ToArray();
			}
		}

		/// <summary>
		/// The properties of this object: those with a value set on it (context copies left out).
		/// </summary>
		public virtual IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				return GetProperties().Where(p => p.DefaultContextProperty == p).Select(p => p.Property).ToList();
			}
		}

		/// <summary>
		/// The object whose values the inheritable properties without a value read.
		/// </summary>
		protected virtual DynamicProperties InheritanceParent => null;

		/// <summary>
		/// The value of <paramref name="property"/>.
		/// </summary>
		public object this[DynamicProperty property]
		{
			get => GetValue(property, true);
			set => SetValue(property, value);
		}

		/// <summary>
		/// The value of the property named <paramref name="propertyName"/> set here; null when none is set.
		/// </summary>
		public object this[string propertyName]
		{
			get
			{
				DynamicProperty property;
				lock (_values)
				{
					property = _values.Keys.FirstOrDefault(p => p.Name == propertyName);
				}
				return property == null ? null : GetValue(property, true);
			}
		}

		#endregion

		#region Reading

		public bool Contains(DynamicProperty property)
		{
			lock (_values)
			{
				return property != null && _values.ContainsKey(property);
			}
		}

		/// <summary>
		/// True when a value is set for the property named <paramref name="propertyName"/>.
		/// </summary>
		public bool Contains(string propertyName)
		{
			lock (_values)
			{
				return _values.Keys.Any(p => p.Name == propertyName);
			}
		}

		/// <summary>
		/// Tells whether a value is set for <paramref name="property"/>, and gives the value read
		/// without the read coercion.
		/// </summary>
		public bool GetValueFast(DynamicProperty property, out object value)
		{
			bool contains = Contains(property);
			value = GetValueFast(property);
			return contains;
		}

		/// <summary>
		/// The value of <paramref name="property"/>: the value set, or with
		/// <paramref name="inherit"/> the inherited value, or the default.
		/// </summary>
		public object GetValue(DynamicProperty property, bool inherit = true)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			object value = GetValueFast(property, inherit);
			if (property.CoerceReadValue != null)
			{
				value = property.CoerceReadValue(this, value);
			}
			return value;
		}

		/// <summary>
		/// The value of <paramref name="property"/> without the read coercion.
		/// </summary>
		public object GetValueFast(DynamicProperty property, bool inherit = true)
		{
			lock (_values)
			{
				if (_values.TryGetValue(property, out object value))
				{
					return value;
				}
			}
			if (inherit && property.IsInheritable)
			{
				var parent = InheritanceParent;
				if (parent != null)
				{
					return parent.GetValueFast(property, true);
				}
			}
			return property.DefaultValue;
		}

		/// <summary>
		/// The value of <paramref name="property"/> as a T; the default of T when it is unset.
		/// </summary>
		public T Value<T>(DynamicProperty property)
		{
			object value = GetValue(property, true);
			if (value == null || DynamicProperty.IsUnsetValue(value))
			{
				return default;
			}
			if (value is T typed)
			{
				return typed;
			}
			return XML.Helper.TryConvert(value, out T converted) ? converted : (T)value;
		}

		#endregion

		#region Writing

		/// <summary>
		/// Sets the value of <paramref name="property"/> and notifies the change.
		/// </summary>
		public void SetValue(DynamicProperty property, object value)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			value = property.CoerceForWrite(this, value);
			object oldValue = GetValueFast(property, true);
			bool contained;
			object oldOwn;
			lock (_values)
			{
				contained = _values.TryGetValue(property, out oldOwn);
				_values[property] = value;
			}
			if (contained && ReferenceEquals(oldOwn, value))
			{
				return;
			}
			if (contained)
			{
				RegisterSubChange(false, oldOwn, property.Name);
			}
			RegisterSubChange(true, value, property.Name);
			if (!contained || !Equals(oldOwn, value))
			{
				OnDynamicPropertyChanged(property, value, oldValue);
			}
		}

		/// <summary>
		/// Sets the value of <paramref name="property"/> without notifying the change.
		/// </summary>
		public void SetValueFast(DynamicProperty property, object value)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			value = property.CoerceForWrite(this, value);
			bool contained;
			object oldOwn;
			lock (_values)
			{
				contained = _values.TryGetValue(property, out oldOwn);
				_values[property] = value;
			}
			if (contained && ReferenceEquals(oldOwn, value))
			{
				return;
			}
			if (contained)
			{
				RegisterSubChange(false, oldOwn, property.Name);
			}
			RegisterSubChange(true, value, property.Name);
		}

		/// <summary>
		/// Sets the value of the typed <paramref name="property"/> without notifying the change.
		/// </summary>
		public void SetValueFast<T>(IReadOnlyDynamicProperty<T> property, T value)
		{
			SetValueFast((DynamicProperty)property, value);
		}

		/// <summary>
		/// Removes the value of <paramref name="property"/> and notifies the change.
		/// </summary>
		public void ClearValue(DynamicProperty property)
		{
			object oldValue = GetValueFast(property, true);
			if (RemoveValue(property))
			{
				OnDynamicPropertyChanged(property, GetValueFast(property, true), oldValue);
			}
		}

		/// <summary>
		/// Removes the value of <paramref name="property"/> without notifying the change.
		/// </summary>
		public void ClearValueFast(DynamicProperty property)
		{
			RemoveValue(property);
		}

		bool RemoveValue(DynamicProperty property)
		{
			object oldOwn;
			lock (_values)
			{
				if (property == null || !_values.Remove(property, out oldOwn))
				{
					return false;
				}
			}
			RegisterSubChange(false, oldOwn, property.Name);
			return true;
		}

		/// <summary>
		/// Copies the values set on this object to <paramref name="target"/>.
		/// </summary>
		public void CopyTo(IHaveDynamicProperties target)
		{
			CopyTo(target, true);
		}

		/// <summary>
		/// Copies the values set on this object to <paramref name="target"/>; with
		/// <paramref name="fast"/> false each change is notified.
		/// </summary>
		public void CopyTo(IHaveDynamicProperties target, bool fast)
		{
			ValidationHelper.ValidateNonNullArgument(target, nameof(target));
			foreach (var pair in Values())
			{
				if (fast)
				{
					target.DP.SetValueFast(pair.Key, pair.Value);
				}
				else
				{
					target.DP.SetValue(pair.Key, pair.Value);
				}
			}
		}

		KeyValuePair<DynamicProperty, object>[] Values()
		{
			lock (_values)
			{
				return _values.ToArray();
			}
		}

		#endregion

		#region Notification

		/// <summary>
		/// Tells the listeners that the available properties changed.
		/// </summary>
		public void NotifyAvailablePropertiesChanged()
		{
			OnPropertyChanged(nameof(AvailableProperties));
		}

		void OnDynamicPropertyChanged(DynamicProperty property, object newValue, object oldValue)
		{
			DoOnPropertyChanged(property, newValue, oldValue);
			var e = new PropertyChangedEventArgs(property, newValue, oldValue);
			DoOnPropertyChanged(e);
			property.OnPropertyChanged(this, e);
		}

		/// <summary>
		/// Called for each change of a dynamic property value, before the change is raised.
		/// </summary>
		protected virtual void DoOnPropertyChanged(DynamicProperty property, object newValue, object oldValue)
		{
		}

		/// <summary>
		/// Called for each change of a dynamic property value; passes it on as any other change
		/// (<see cref="NotifyPropertyChange.DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs)"/>).
		/// </summary>
		protected virtual void DoOnPropertyChanged(PropertyChangedEventArgs e)
		{
			DoOnPropertyChanged((System.ComponentModel.PropertyChangedEventArgs)e);
		}

		/// <summary>
		/// A change of a dynamic property value.
		/// </summary>
		public new class PropertyChangedEventArgs : LorsaRa.Common.Events.PropertyChangedEventArgs
		{
			public PropertyChangedEventArgs(DynamicProperty property, object newValue, object oldValue)
				: base(property.Name, newValue, oldValue)
			{
				Property = property;
			}

			public DynamicProperty Property { get; }
		}

		#endregion

		#region Clone

		protected override object DoClone(object context)
		{
			var clone = (DynamicProperties)base.DoClone(context);
			clone._values = new Dictionary<DynamicProperty, object>();
			foreach (var pair in Values())
			{
				var property = pair.Key;
				object value = pair.Value;
				switch (property.CloneBehavior)
				{
					case DynamicProperty.CloneBehaviorModes.Clone:
					case DynamicProperty.CloneBehaviorModes.CloneFast:
						value = CloneValue(value, context);
						break;
					case DynamicProperty.CloneBehaviorModes.DoNotClone:
					case DynamicProperty.CloneBehaviorModes.Ignore:
						continue;
					case DynamicProperty.CloneBehaviorModes.IgnoreIfNotSame:
						if (!Equals(value, property.DefaultValue))
						{
							continue;
						}
						break;
					case DynamicProperty.CloneBehaviorModes.CreateNew:
					case DynamicProperty.CloneBehaviorModes.InitWithNewValue:
						if (value == null || value.GetType().GetConstructor(Type.EmptyTypes) == null)
						{
							continue;
						}
						value = System.Activator.CreateInstance(value.GetType());
						break;
				}
				clone._values[property] = value;
				clone.RegisterSubChange(true, value, property.Name);
			}
			return clone;
		}

		static object CloneValue(object value, object context)
		{
			switch (value)
			{
				case null:
				case string _:
					return value;
				case NotifyPropertyChange notifying:
					return notifying.CloneInContext(context);
				case ICloneable cloneable:
					return cloneable.Clone();
				default:
					return value;
			}
		}

		#endregion

		#region Serialization

		/// <summary>
		/// Writes the values set on this object whose properties are saved.
		/// </summary>
		public virtual void Serialize(ISerializationData data)
		{
			foreach (var pair in Values())
			{
				if (pair.Key.SerializeValue && !DynamicProperty.IsUnsetValue(pair.Value))
				{
					data.Add(pair.Value, SerializationPrefix + pair.Key.Name);
				}
			}
		}

		/// <summary>
		/// Builds <see cref="DynamicProperties"/> and fills the saved values of derived objects: a
		/// value whose property is not registered is kept in the reader's exceptions.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public virtual bool CanFillProperties => true;

			public virtual object CreateObject(IDeserializationData data) => new DynamicProperties();

			public virtual void FillProperties(IDeserializationData data, object item)
			{
				var properties = (DynamicProperties)item;
				var content = (DeserializationData)data;
				foreach (string name in content.PropertyNames.ToArray())
				{
					if (!name.StartsWith(SerializationPrefix, StringComparison.Ordinal))
					{
						continue;
					}
					string propertyName = name.Substring(SerializationPrefix.Length);
					object value = data.GetPropertyValue(name);
					var property = DynamicProperty.FromName(propertyName, item.GetType(), false);
					if (property == null)
					{
						if (!_obsoleteProperties.Contains(propertyName))
						{
							data.Reader.Exceptions.Add(new Reader.DynamicPropertydeserializationException(propertyName, item, value));
						}
						continue;
					}
					properties.SetValueFast(property, value);
				}
			}
		}

		#endregion
	}
}

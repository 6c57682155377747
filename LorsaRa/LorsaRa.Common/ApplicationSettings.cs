using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Common
{
	/// <summary>
	/// The settings of the program: values of dynamic properties that the parts of the program add
	/// under a group, each with a default of its own. The values set are saved with the user
	/// settings; values of settings no part has added yet are kept and saved again.
	/// </summary>
	public class ApplicationSettings : DynamicProperties
	{
		readonly Dictionary<DynamicProperty, object> _defaults = new Dictionary<DynamicProperty, object>();
		readonly Dictionary<DynamicProperty, string> _groups = new Dictionary<DynamicProperty, string>();
		readonly List<Item> _pending = new List<Item>();

		ApplicationSettings()
		{
		}

		public static ApplicationSettings Instance { get; } = new ApplicationSettings();

		/// <summary>
		/// The settings added, with their groups.
		/// </summary>
		public IEnumerable<KeyValuePair<DynamicProperty, string>> Settings
		{
			get
			{
				lock (_groups)
				{
					return _groups.ToArray();
				}
			}
		}

		public override IEnumerable<IProperty> AvailableProperties => Settings.Select(p => p.Key.Property).ToArray();

		#region Adding

		/// <summary>
		/// Adds <paramref name="properties"/> to the settings under <paramref name="group"/>.
		/// </summary>
		public void AddProperties(string group, params DynamicProperty[] properties)
		{
			foreach (var property in properties)
			{
				AddProperty(group, property);
			}
		}

		/// <summary>
		/// Adds <paramref name="property"/> to the settings under <paramref name="group"/>; a value
		/// read before the property was added is taken now.
		/// </summary>
		public void AddProperty(string group, DynamicProperty property)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			lock (_groups)
			{
				_groups[property] = group;
			}
			Item pending;
			lock (_pending)
			{
				pending = _pending.FirstOrDefault(i => i.Name == property.Name);
				if (pending != null)
				{
					_pending.Remove(pending);
				}
			}
			if (pending != null)
			{
				SetValueFast(property, pending.Value);
			}
			NotifyAvailablePropertiesChanged();
		}

		/// <summary>
		/// Adds <paramref name="property"/> to the settings under <paramref name="group"/> with the
		/// default <paramref name="defaultValue"/>.
		/// </summary>
		public void AddProperty(string group, DynamicProperty property, object defaultValue)
		{
			SetDefaultValue(property, defaultValue);
			AddProperty(group, property);
		}

		#endregion

		#region Values

		/// <summary>
		/// The default of the setting: the one given to the settings, else the property's.
		/// </summary>
		public object GetDefaultValue(DynamicProperty property)
		{
			lock (_defaults)
			{
				if (_defaults.TryGetValue(property, out object value))
				{
					return value;
				}
			}
			return DynamicProperty.IsUnsetValue(property.DefaultValue) ? null : property.DefaultValue;
		}

		public T GetDefaultValue<T>(DynamicProperty property)
		{
			return GetDefaultValue(property) is T value ? value : default;
		}

		public void SetDefaultValue(DynamicProperty property, object value)
		{
			lock (_defaults)
			{
				_defaults[property] = value;
			}
		}

		/// <summary>
		/// The value of the setting: the value set, else its default.
		/// </summary>
		public object GetValue(DynamicProperty property)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			return Contains(property) ? base.GetValue(property, false) : GetDefaultValue(property);
		}

		public T GetValue<T>(DynamicProperty property)
		{
			object value = GetValue(property);
			if (value == null || DynamicProperty.IsUnsetValue(value))
			{
				return default;
			}
			return value is T typed ? typed : XML.Helper.Convert<T>(value, null);
		}

		/// <summary>
		/// The value of the setting named <paramref name="name"/>; false when no setting of that
		/// name is added or read.
		/// </summary>
		public bool GetValue<T>(string name, out T value)
		{
			var property = Settings.Select(p => p.Key).FirstOrDefault(p => p.Name == name);
			if (property != null)
			{
				value = GetValue<T>(property);
				return true;
			}
			Item pending;
			lock (_pending)
			{
				pending = _pending.FirstOrDefault(i => i.Name == name);
			}
			if (pending != null && XML.Helper.TryConvert(pending.Value, out value))
			{
				return true;
			}
			value = default;
			return false;
		}

		/// <summary>
		/// Tells the listeners that all settings may have changed.
		/// </summary>
		public void NotifyPropertyChanged()
		{
			OnPropertyChanged((string)null);
		}

		/// <summary>
		/// A copy of the settings to edit: its values are the current values and defaults of the
		/// settings added.
		/// </summary>
		public DynamicProperties GetDataForEditor()
		{
			var data = new EditorData(this);
			foreach (var setting in Settings)
			{
				data.SetValueFast(setting.Key, GetValue(setting.Key));
			}
			return data;
		}

		/// <summary>
		/// Takes the values of <paramref name="data"/>, edited from <see cref="GetDataForEditor"/>.
		/// </summary>
		public void SetFromEditor(DynamicProperties data)
		{
			foreach (var setting in Settings)
			{
				if (data.Contains(setting.Key) && !Equals(data.GetValue(setting.Key, false), GetValue(setting.Key)))
				{
					SetValue(setting.Key, data.GetValue(setting.Key, false));
				}
			}
		}

		sealed class EditorData : DynamicProperties
		{
			readonly ApplicationSettings _settings;

			public EditorData(ApplicationSettings settings)
			{
				_settings = settings;
			}

			public override IEnumerable<IProperty> AvailableProperties => _settings.AvailableProperties;
		}

		#endregion

		#region Serialization

		public override void Serialize(ISerializationData data)
		{
			var items = new List<Item>();
			foreach (var property in this.Properties)
			{
				if (property.SerializeValue)
				{
					items.Add(new Item(property.Name, GetValue(property, false)));
				}
			}
			lock (_pending)
			{
				items.AddRange(_pending);
			}
			data.AddArray(items, nameof(Items));
		}

		const string Items = "Items";

		/// <summary>
		/// Reads saved settings into <see cref="Instance"/>.
		/// </summary>
		public new class Activator : IObjectActivator
		{
			public bool CanFillProperties => true;

			public object CreateObject(IDeserializationData data) => Instance;

			public void FillProperties(IDeserializationData data, object item)
			{
				var settings = (ApplicationSettings)item;
				var items = data.GetPropertyValue<IEnumerable<Item>>(Items, null) ?? Enumerable.Empty<Item>();
				foreach (var setting in items)
				{
					var property = settings.Settings.Select(p => p.Key).FirstOrDefault(p => p.Name == setting.Name);
					if (property != null)
					{
						settings.SetValueFast(property, setting.Value);
						continue;
					}
					lock (settings._pending)
					{
						settings._pending.RemoveAll(i => i.Name == setting.Name);
						settings._pending.Add(setting);
					}
				}
			}
		}

		/// <summary>
		/// One saved setting: its name and value.
		/// </summary>
		public class Item : ISerializable
		{
			public Item(string name, object value)
			{
				Name = name;
				Value = value;
			}

			public string Name { get; }

			public object Value { get; }

			public void Serialize(ISerializationData data)
			{
				data.Add(Name, nameof(Name));
				data.Add(Value, nameof(Value));
			}

			/// <summary>
			/// Builds <see cref="Item"/> objects.
			/// </summary>
			public class Activator : IObjectActivator
			{
				public bool CanFillProperties => false;

				public object CreateObject(IDeserializationData data)
				{
					return new Item(data.GetPropertyValue<string>(nameof(Name)), data.GetPropertyValue(nameof(Value)));
				}

				public void FillProperties(IDeserializationData data, object item)
				{
				}
			}
		}

		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LorsaRa.Common.PropertyDefinitions
{
	/// <summary>
	/// Tells the properties of the items it is valid for; by default the available properties of
	/// items that have them.
	/// </summary>
	public abstract class PropertyProvider : IPropertyProvider
	{
		public event EventHandler NeedDoPropertiesOf;

		public bool IsValid(object item) => item != null && DoIsValid(item);

		/// <summary>
		/// The properties of <paramref name="item"/>; empty when the provider is not valid for it.
		/// </summary>
		public List<IProperty> PropertiesOf(object item)
		{
			var properties = new List<IProperty>();
			if (IsValid(item))
			{
				DoPropertiesOf(item, properties);
			}
			return properties;
		}

		protected abstract bool DoIsValid(object item);

		protected virtual void DoPropertiesOf(object item, List<IProperty> properties)
		{
			if (item is IHaveAvailableProperties haveProperties && haveProperties.AvailableProperties != null)
			{
				properties.AddRange(haveProperties.AvailableProperties);
			}
		}

		/// <summary>
		/// Tells the users of the provider that the properties may have changed.
		/// </summary>
		protected void OnNeedDoPropertiesOf()
		{
			NeedDoPropertiesOf?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Joins the properties of the providers it holds that are valid for an item.
	/// </summary>
	public class GroupPropertiesProvider : PropertyProvider
	{
		public GroupPropertiesProvider()
		{
			PropertyProviders = new ObservableCollection<IPropertyProvider>();
			PropertyProviders.CollectionChanged += (sender, e) =>
			{
				foreach (IPropertyProvider provider in e.OldItems ?? Array.Empty<IPropertyProvider>())
				{
					provider.NeedDoPropertiesOf -= OnChildNeedDoPropertiesOf;
				}
				foreach (IPropertyProvider provider in e.NewItems ?? Array.Empty<IPropertyProvider>())
				{
					provider.NeedDoPropertiesOf += OnChildNeedDoPropertiesOf;
				}
			};
		}

		public ObservableCollection<IPropertyProvider> PropertyProviders { get; }

		/// <summary>
		/// The same as <see cref="PropertyProviders"/>.
		/// </summary>
		public IEnumerable<IPropertyProvider> Children => PropertyProviders;

		protected override bool DoIsValid(object item) => PropertyProviders.Any(p => p.IsValid(item));

		protected override void DoPropertiesOf(object item, List<IProperty> properties)
		{
			foreach (var provider in PropertyProviders)
			{
				if (!provider.IsValid(item))
				{
					continue;
				}
				foreach (var property in provider.PropertiesOf(item))
				{
					if (!properties.Contains(property))
					{
						properties.Add(property);
					}
				}
			}
		}

		void OnChildNeedDoPropertiesOf(object sender, EventArgs e) => OnNeedDoPropertiesOf();
	}
}

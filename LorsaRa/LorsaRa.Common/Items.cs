using System;
using System.Collections.Generic;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Common
{
	/// <summary>
	/// An object with an id.
	/// </summary>
	public interface IId<T>
	{
		T Id { get; }
	}

	/// <summary>
	/// An object that can be enabled or disabled.
	/// </summary>
	public interface IEnableable
	{
		bool IsEnabled { get; }
	}

	/// <summary>
	/// An object that can be enabled or disabled from outside.
	/// </summary>
	public interface IEnableableWritable : IEnableable
	{
		new bool IsEnabled { get; set; }
	}

	/// <summary>
	/// An object with a name.
	/// </summary>
	public interface IName
	{
		string Name { get; }
	}

	/// <summary>
	/// An object with a name and a description.
	/// </summary>
	public interface INameDescription
	{
		string Name { get; }

		string Description { get; }
	}

	/// <summary>
	/// An object with a name and a description that notifies their changes.
	/// </summary>
	public class NameDescription : NotifyPropertyChange, INameDescription, IHaveAvailableProperties, ISerializable
	{
		public static readonly IProperty NameProperty = PropertyDefinitions.Helper.PropertyOf<NameDescription>(nameof(Name));
		public static readonly IProperty DescriptionProperty = PropertyDefinitions.Helper.PropertyOf<NameDescription>(nameof(Description));

		string _name;
		string _description;

		public NameDescription()
		{
		}

		public NameDescription(string name, string description = null)
		{
			_name = name;
			_description = description;
		}

		public string Name
		{
			get => _name;
			set => SetValue(nameof(Name), value, ref _name);
		}

		public string Description
		{
			get => _description;
			set => SetValue(nameof(Description), value, ref _description);
		}

		public virtual IEnumerable<IProperty> AvailableProperties => new[] { NameProperty, DescriptionProperty };

		public override string ToString() => _name ?? base.ToString();

		public virtual void Serialize(ISerializationData data)
		{
			data.Add(_name, nameof(Name));
			data.Add(_description, nameof(Description));
		}

		/// <summary>
		/// Builds <see cref="NameDescription"/> objects; derived activators create their own type.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public virtual bool CanFillProperties => true;

			public virtual object CreateObject(IDeserializationData data) => new NameDescription();

			public virtual void FillProperties(IDeserializationData data, object item)
			{
				var nameDescription = (NameDescription)item;
				nameDescription._name = data.GetPropertyValue<string>(nameof(Name), null);
				nameDescription._description = data.GetPropertyValue<string>(nameof(Description), null);
			}
		}
	}

	/// <summary>
	/// An item with its quantity.
	/// </summary>
	public class ItemQuantity<TItem, TQuantity> : NotifyPropertyChange, ISerializable
	{
		protected TItem _item;
		protected TQuantity _quantity;

		public ItemQuantity(TItem item, TQuantity quantity)
		{
			_item = item;
			_quantity = quantity;
		}

		/// <summary>
		/// The item, as the property panels show it; they edit it where the quantity is writable.
		/// </summary>
		public static readonly IProperty ItemProperty = PropertyDefinitions.Helper.PropertyOf<ItemQuantityWritable<TItem, TQuantity>>(nameof(Item));

		public TItem Item => _item;

		public TQuantity Quantity => _quantity;

		public override string ToString() => $"{_quantity} x {_item}";

		public void Serialize(ISerializationData data)
		{
			data.Add(_item, nameof(Item));
			data.Add(_quantity, nameof(Quantity));
		}
	}

	/// <summary>
	/// An item with its quantity, both of which can be changed.
	/// </summary>
	public class ItemQuantityWritable<TItem, TQuantity> : ItemQuantity<TItem, TQuantity>
	{
		public ItemQuantityWritable(TItem item, TQuantity quantity)
			: base(item, quantity)
		{
		}

		public new TItem Item
		{
			get => _item;
			set => SetValue(nameof(Item), value, ref _item, true);
		}

		public new TQuantity Quantity
		{
			get => _quantity;
			set => SetValue(nameof(Quantity), value, ref _quantity);
		}

		/// <summary>
		/// Builds <see cref="ItemQuantityWritable{TItem, TQuantity}"/> objects.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return new ItemQuantityWritable<TItem, TQuantity>(data.GetPropertyValue<TItem>(nameof(Item)), data.GetPropertyValue<TQuantity>(nameof(Quantity)));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}

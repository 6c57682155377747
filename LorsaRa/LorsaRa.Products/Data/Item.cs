/*
 * Gives database objects an identity, and a multi-culture name and description, on top of dynamic
 * properties. Each level appends its descriptors to AvailableProperties and writes its own fields
 * in Serialize after the base. Each level also has a nested Activator that creates an empty
 * instance and fills the fields in the same base-first order when reading. Setters pass SetValue a
 * changed flag worked out beforehand.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Data
{
	/// <summary>
	/// A database item: dynamic properties with an identity that stays the same when the item is
	/// saved, loaded or copied.
	/// </summary>
	public class Item : DynamicProperties
	{
		public static readonly IProperty IdProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>(nameof(Id), true, false, new ResourceValue<string>("Id"));

		private Guid _id;

		/// <summary>
		/// Every parameterless construction draws a fresh Guid, including the one made by the
		/// Activator before reading.
		/// </summary>
		public Item()
			: this(Guid.NewGuid())
		{
		}

		public Item(Guid id)
		{
			_id = id;
		}

		public Guid Id
		{
			get { return _id; }
			// The flag is a value comparison of the two Guids, so setting the same Id again
			// reports no change.
			set { SetValue(nameof(Id), _id != value, value, ref _id); }
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(IdProperty);

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			// The Id is written after the dynamic properties, under the same name the Activator
			// reads it back with.
			data.AddValueType(_id, nameof(Id));
		}

		public new class Activator : DynamicProperties.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Item();

			public override void FillProperties(IDeserializationData data, object item)
			{
				// The dynamic properties are filled first; then the read Id replaces the random
				// one from CreateObject, or becomes Guid.Empty when the data holds none.
				base.FillProperties(data, item);
				((Item)item)._id = data.GetPropertyValue(nameof(Id), Guid.Empty);
			}
		}
	}

	/// <summary>
	/// An item with a name and a description in several cultures.
	/// </summary>
	public class ItemWithNameDescription : Item
	{
		public static readonly IProperty NameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ItemWithNameDescription>(nameof(Name), true, false, new ResourceValue<string>("Name"));
		public static readonly IProperty DescriptionProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ItemWithNameDescription>(nameof(Description), true, false, new ResourceValue<string>("Description"));

		private IMultiCulture<string> _name;
		private IMultiCulture<string> _description;

		public ItemWithNameDescription()
		{
		}

		/// <summary>
		/// This goes through Item(), so the item gets a new Guid; the next overload keeps the given
		/// id instead.
		/// </summary>
		public ItemWithNameDescription(IMultiCulture<string> name, IMultiCulture<string> description)
		{
			_name = name;
			_description = description;
		}

		public ItemWithNameDescription(IMultiCulture<string> name, IMultiCulture<string> description, Guid id)
			: base(id)
		{
			_name = name;
			_description = description;
		}

		public IMultiCulture<string> Name
		{
			get { return _name; }
			// The static Equals counts two nulls as equal and otherwise uses the name object's own
			// Equals.
			set { SetValue(nameof(Name), !Equals(_name, value), value, ref _name); }
		}

		public IMultiCulture<string> Description
		{
			get { return _description; }
			set { SetValue(nameof(Description), !Equals(_description, value), value, ref _description); }
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(NameProperty, DescriptionProperty);

		/// <summary>
		/// When the name gives null for the current culture, the base ToString is used.
		/// </summary>
		public override string ToString() => _name.CurrentOrDefault() ?? base.ToString();

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddReferenceType(_name, nameof(Name));
			data.AddReferenceType(_description, nameof(Description));
		}

		protected override object DoClone(object context)
		{
			var clone = (ItemWithNameDescription)base.DoClone(context);
			// The clone gets CloneOrDefault results in place of whatever base.DoClone left in
			// these two fields.
			clone._name = _name.CloneOrDefault();
			clone._description = _description.CloneOrDefault();
			return clone;
		}

		public new class Activator : Item.Activator
		{
			public override object CreateObject(IDeserializationData data) => new ItemWithNameDescription();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var result = (ItemWithNameDescription)item;
				result._name = data.GetPropertyValue<IMultiCulture<string>>(nameof(Name));
				result._description = data.GetPropertyValue<IMultiCulture<string>>(nameof(Description));
			}
		}
	}

	/// <summary>
	/// The named items of one kind <typeparamref name="T"/> (products, groups).
	/// </summary>
	public abstract class ItemWithNameDescription<T> : ItemWithNameDescription
		where T : ItemWithNameDescription<T>
	{
		/// <summary>
		/// The self-referencing type parameter only marks the kind; these constructors pass
		/// straight to the base.
		/// </summary>
		protected ItemWithNameDescription()
		{
		}

		protected ItemWithNameDescription(IMultiCulture<string> name, IMultiCulture<string> description)
			: base(name, description)
		{
		}

		protected ItemWithNameDescription(IMultiCulture<string> name, IMultiCulture<string> description, Guid id)
			: base(name, description, id)
		{
		}
	}
}

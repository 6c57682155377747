/*
 * Adds a multi-culture type and a list of appearances to the named item. The producer and groups
 * are read and written through the dynamic properties of the Products Helper, not through fields.
 * The appearance list is made in the constructor and registered with RegisterSubChange. Cloning
 * builds and registers a new list, and reading adds into the list the constructor made.
 * SimpleProduct only changes which type its activator creates.
 */
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Data;

namespace LorsaRa.Products
{
	/// <summary>
	/// A product of a catalogue: its name, its type (the catalogue number), how it looks, and the
	/// values of <see cref="Helper"/> (producer, groups, dimensions, power...) as dynamic properties.
	/// </summary>
	public class Product : ItemWithNameDescription<Product>
	{
		public static readonly IProperty TypeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Product>(nameof(Type), true, false, new ResourceValue<string>("Type"));
		public static readonly IProperty AppearancesProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Product>(nameof(Appearances), false, false, new ResourceValue<string>("Appearances"));
		/// <summary>
		/// The producer reuses the descriptor of the shared dynamic property instead of declaring
		/// its own.
		/// </summary>
		public static readonly IProperty ProducerProperty = LorsaRa.Products.Helper.ProducerProperty.Property;

		private IMultiCulture<string> _type;
		private NotifyChangeList<IAppearance> _appearances;

		public Product()
			: this(0)
		{
		}

		/// <summary>
		/// A product that expects <paramref name="appearancesCapacity"/> appearances.
		/// </summary>
		public Product(int appearancesCapacity)
		{
			// The list exists from construction on, so readers and clones never find it null.
			_appearances = new NotifyChangeList<IAppearance>(appearancesCapacity, true);
			RegisterSubChange(true, _appearances, nameof(Appearances));
		}

		/// <summary>
		/// Name goes through its setter and SetValue, while the type is stored straight into the
		/// field.
		/// </summary>
		public Product(IMultiCulture<string> name, IMultiCulture<string> type)
			: this(0)
		{
			Name = name;
			_type = type;
		}

		/// <summary>
		/// The type (the catalogue number) of the product.
		/// </summary>
		public IMultiCulture<string> Type
		{
			get { return _type; }
			set { SetValue(nameof(Type), !Equals(_type, value), value, ref _type); }
		}

		public NotifyChangeList<IAppearance> Appearances => _appearances;

		public Subject Producer
		{
			get { return Value<Subject>(LorsaRa.Products.Helper.ProducerProperty); }
			set { SetValue(LorsaRa.Products.Helper.ProducerProperty, value); }
		}

		public Group[] Groups
		{
			get { return Value<Group[]>(LorsaRa.Products.Helper.GroupsProperty); }
			set { SetValue(LorsaRa.Products.Helper.GroupsProperty, value); }
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(TypeProperty);

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddReferenceType(_type, nameof(Type));
			// The appearances are written as an array, apart from the dynamic properties written
			// by the base.
			data.AddArray(_appearances, nameof(Appearances));
		}

		protected override object DoClone(object context)
		{
			var clone = (Product)base.DoClone(context);
			clone._type = _type.CloneOrDefault();
			// The clone gets a list object of its own built from this product's appearances, so
			// the two products do not share one list, and it is registered on the clone.
			clone._appearances = new NotifyChangeList<IAppearance>(_appearances, true);
			clone.RegisterSubChange(true, clone._appearances, nameof(Appearances));
			return clone;
		}

		public new class Activator : ItemWithNameDescription.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Product();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var product = (Product)item;
				product._type = data.GetPropertyValue<IMultiCulture<string>>(nameof(Type));
				// When the data holds no appearances, the list stays as the constructor made it,
				// empty.
				var appearances = data.GetPropertyValue<IEnumerable<IAppearance>>(nameof(Appearances));
				if (appearances != null)
				{
					// Adding into the existing list keeps the instance the constructor registered,
					// rather than putting in a new unregistered list.
					product._appearances.AddRange(appearances);
				}
			}
		}
	}

	/// <summary>
	/// A product made of nothing else (a lamp, a luminaire), as opposed to a set of products.
	/// </summary>
	public class SimpleProduct : Product
	{
		public SimpleProduct()
		{
		}

		public SimpleProduct(IMultiCulture<string> name, IMultiCulture<string> type)
			: base(name, type)
		{
		}

		public new class Activator : Product.Activator
		{
			/// <summary>
			/// Only the created type differs; every field is filled by the Product activator.
			/// </summary>
			public override object CreateObject(IDeserializationData data) => new SimpleProduct();
		}
	}
}

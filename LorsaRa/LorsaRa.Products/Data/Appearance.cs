/*
 * Describes how a product looks, as serializable items. Appearance holds a multi-culture name and
 * a plain tag, and ImageAppearance adds the URI of a picture. The nested activators read an item
 * back in two steps: CreateObject makes an empty object, then FillProperties sets the base fields
 * first and the derived field after.
 */
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Data
{
	/// <summary>
	/// How a product looks: a picture, a drawing, a model.
	/// </summary>
	public interface IAppearance
	{
		IMultiCulture<string> Name { get; }

		/// <summary>
		/// What the appearance is for (such as "photo" or "drawing").
		/// </summary>
		string Tag { get; }
	}

	/// <summary>
	/// Base of the appearances: a name and a tag.
	/// </summary>
	public abstract class Appearance : NotifyPropertyChange, IAppearance, ISerializable, IHaveAvailableProperties
	{
		/// <summary>
		/// The one property the base offers; subclasses append theirs to it in AvailableProperties.
		/// </summary>
		public static readonly IProperty NameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Appearance>(nameof(Name), true, false, new ResourceValue<string>("Name"));

		private IMultiCulture<string> _name;
		private string _tag;

		protected Appearance(IMultiCulture<string> name, string tag)
		{
			_name = name;
			_tag = tag;
		}

		public IMultiCulture<string> Name
		{
			get { return _name; }
			// The static Equals treats two nulls as equal and otherwise lets the stored name's own
			// equality decide. Its result goes to SetValue as the flag for whether the value
			// differs.
			set { SetValue(nameof(Name), !Equals(_name, value), value, ref _name); }
		}

		public string Tag
		{
			get { return _tag; }
			set { SetValue(nameof(Tag), _tag != value, value, ref _tag); }
		}

		public virtual IEnumerable<IProperty> AvailableProperties => new[] { NameProperty };

		public virtual void Serialize(ISerializationData data)
		{
			// The name is written as a reference type and the tag as a plain value. FillProperties
			// reads them back under the same names.
			data.AddReferenceType(_name, nameof(Name));
			data.Add(_tag, nameof(Tag), SerializationType.Value);
		}

		public abstract class Activator : IObjectActivator
		{
			public bool CanFillProperties => true;

			public abstract object CreateObject(IDeserializationData data);

			public virtual void FillProperties(IDeserializationData data, object item)
			{
				// While the object is filled, the fields are written directly rather than through
				// the setters.
				var appearance = (Appearance)item;
				appearance._name = data.GetPropertyValue<IMultiCulture<string>>(nameof(Name));
				appearance._tag = data.GetPropertyValue<string>(nameof(Tag));
			}
		}
	}

	/// <summary>
	/// A picture of a product, found at <see cref="Uri"/>.
	/// </summary>
	public class ImageAppearance : Appearance
	{
		public static readonly IProperty UriProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ImageAppearance>(nameof(Uri), true, false, new ResourceValue<string>("Image"));

		private IUri _uri;

		public ImageAppearance(IMultiCulture<string> name, string tag, IUri uri)
			: base(name, tag)
		{
			_uri = uri;
		}

		public IUri Uri
		{
			get { return _uri; }
			set { SetValue(nameof(Uri), !Equals(_uri, value), value, ref _uri); }
		}

		/// <summary>
		/// The base list with Uri appended, so Name stays first.
		/// </summary>
		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(UriProperty);

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddReferenceType(_uri, nameof(Uri));
		}

		public new class Activator : Appearance.Activator
		{
			/// <summary>
			/// An empty picture; FillProperties sets each field afterwards.
			/// </summary>
			public override object CreateObject(IDeserializationData data) => new ImageAppearance(null, null, null);

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				((ImageAppearance)item)._uri = data.GetPropertyValue<IUri>(nameof(Uri));
			}
		}
	}
}

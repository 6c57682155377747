/*
 * Describes how texts are drawn: the font family, size, stretch, style, weight and decorations, a
 * background brush, a colour and the ContentBox the text is laid out in, whose anchor is a
 * RelativePositions value. ContentBox is a fixed value built whole by its Activator, while
 * TextMaterial<V> sets its fields at construction and yields changed copies through
 * CloneWithChange. Both compare by value, so two text materials are equal when all nine
 * components, the box included, match. The non-generic TextMaterial lists the editable font,
 * colour, box and position properties for every space.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Colors;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;

namespace LorsaRa.Modelling.Scene.Materials
{
	/// <summary>
	/// Where a text lies relative to its position.
	/// </summary>
	public enum RelativePositions
	{
		/// <summary>
		/// Numbered in declaration order from Center = 0 to West = 15, so a member added before
		/// another renumbers every member after it.
		/// </summary>
		Center,
		MiddleCenter,
		Top,
		Bottom,
		Left,
		Right,
		LeftTop,
		RightTop,
		LeftBottom,
		RightBottom,
		TopCenter,
		BottomCenter,
		North,
		South,
		East,
		West,
	}

	/// <summary>
	/// The box a text is laid out in: its size (zero fits the text), where it lies relative to the
	/// text's position, how the text is aligned in it, its margin and background.
	/// </summary>
	public class ContentBox<V> : ISerializable
	{
		/// <summary>
		/// Zero size, a centred anchor and centred alignment in both directions, with no margin or
		/// background.
		/// </summary>
		public ContentBox()
			: this(Size2.Zero, RelativePositions.Center, Alignment.Center, Alignment.Center)
		{
		}

		public ContentBox(Size2 size, RelativePositions anchor, Alignment horizontalAlignment, Alignment verticalAlignment, double margin = 0.0, IBrush background = null)
		{
			Size = size;
			Anchor = anchor;
			HorizontalAlignment = horizontalAlignment;
			VerticalAlignment = verticalAlignment;
			Margin = margin;
			Background = background;
		}

		public Size2 Size { get; }

		public RelativePositions Anchor { get; }

		public Alignment HorizontalAlignment { get; }

		public Alignment VerticalAlignment { get; }

		public double Margin { get; }

		public IBrush Background { get; }

		public override bool Equals(object obj)
		{
			// Margins are compared exactly as doubles, and backgrounds through object.Equals,
			// which also counts two nulls as equal.
			return obj is ContentBox<V> other && Size.Equals(other.Size) && Anchor == other.Anchor && HorizontalAlignment == other.HorizontalAlignment
				&& VerticalAlignment == other.VerticalAlignment && Margin == other.Margin && Equals(Background, other.Background);
		}

		/// <summary>
		/// Combines the same six values Equals checks, so equal boxes hash alike.
		/// </summary>
		public override int GetHashCode() => System.HashCode.Combine(Size, Anchor, HorizontalAlignment, VerticalAlignment, Margin, Background);

		public void Serialize(ISerializationData data)
		{
			data.AddValueType(Size, nameof(Size));
			data.AddValueType(Anchor, nameof(Anchor));
			data.AddValueType(HorizontalAlignment, nameof(HorizontalAlignment));
			data.AddValueType(VerticalAlignment, nameof(VerticalAlignment));
			data.AddValueType(Margin, nameof(Margin));
			data.Add(Background, nameof(Background));
		}

		public class Activator : IObjectActivator
		{
			/// <summary>
			/// False because every property is get-only: CreateObject reads all six values and
			/// passes them to the constructor, leaving FillProperties empty.
			/// </summary>
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				// Missing values fall back to the defaults of the parameterless constructor: zero
				// size, Center anchor, Center alignments and zero margin.
				return new ContentBox<V>(data.GetPropertyValue(nameof(Size), Size2.Zero), data.GetPropertyValue(nameof(Anchor), RelativePositions.Center),
					data.GetPropertyValue(nameof(HorizontalAlignment), Alignment.Center), data.GetPropertyValue(nameof(VerticalAlignment), Alignment.Center),
					data.GetPropertyValue(nameof(Margin), 0.0), data.GetPropertyValue<IBrush>(nameof(Background)));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// The property definitions of the text materials of all spaces.
	/// </summary>
	public abstract class TextMaterial : Material
	{
		/// <summary>
		/// Like the surface properties, these are defined on the Vector3 closing and offered for
		/// texts of every space; their names match the public properties of TextMaterial&lt;V&gt;,
		/// with AnchorProperty naming RelativePosition.
		/// </summary>
		public static readonly IProperty FamilyProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextMaterial<Vector3>>("Family", false, false, new ResourceValue<string>("FontFamily"));
		public static readonly IProperty SizeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextMaterial<Vector3>>("Size", false, false, new ResourceValue<string>("FontSize"));
		public static readonly IProperty StretchProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextMaterial<Vector3>>("Stretch", false, false, new ResourceValue<string>("FontStretch"));
		public static readonly IProperty StyleProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextMaterial<Vector3>>("Style", false, false, new ResourceValue<string>("FontStyle"));
		public static readonly IProperty WeightProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextMaterial<Vector3>>("Weight", false, false, new ResourceValue<string>("FontWeight"));
		public static readonly IProperty DecorationProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextMaterial<Vector3>>("Decorations", false, false, new ResourceValue<string>("TextDecorations"));
		public static readonly IProperty ColorProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextMaterial<Vector3>>("Color", false, false, new ResourceValue<string>("Color"));
		public static readonly IProperty BoxProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextMaterial<Vector3>>("Box", false, false, new ResourceValue<string>("TextBox"));
		public static readonly IProperty AnchorProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextMaterial<Vector3>>("RelativePosition", false, false, new ResourceValue<string>("RelativePosition"));

		/// <summary>
		/// Appends the nine text properties after the empty list Material gives.
		/// </summary>
		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[]
		{
			FamilyProperty, SizeProperty, StretchProperty, StyleProperty, WeightProperty, DecorationProperty, ColorProperty, BoxProperty, AnchorProperty,
		});
	}

	/// <summary>
	/// The material of texts: the font, its size and colour, and the box the text is laid out in.
	/// </summary>
	public class TextMaterial<V> : TextMaterial, IMaterial<V>
	{
		string _family;
		double _size;
		FontStretches _stretch;
		FontStyles _style;
		FontWeights _weight;
		TextDecorations _decorations;
		/// <summary>
		/// Kept apart from the box's own background; both take part in equality.
		/// </summary>
		IBrush _background;
		IColor _color;
		ContentBox<V> _box;

		/// <summary>
		/// Material compares these nine values in this order with SequenceEqual, so the box counts
		/// through ContentBox.Equals.
		/// </summary>
		protected override IEnumerable<object> Components => new object[] { _family, _size, _stretch, _style, _weight, _decorations, _background, _color, _box };

		/// <summary>
		/// Used by the Activator, which sets every field, including a box that is never left null.
		/// </summary>
		TextMaterial()
		{
		}

		/// <param name="renderCallback">The box the text is laid out in; null gives a box fitting the text.</param>
		public TextMaterial(string family, double size, FontStretches stretch = FontStretches.Normal, FontStyles style = FontStyles.Normal, FontWeights weight = FontWeights.Normal,
			TextDecorations decorations = TextDecorations.None, IBrush background = null, IColor color = null, ContentBox<V> renderCallback = null)
		{
			_family = family;
			_size = size;
			_stretch = stretch;
			_style = style;
			_weight = weight;
			_decorations = decorations;
			_background = background;
			_color = color;
			// Every constructed or read material holds a box, which RelativePosition and
			// CloneWithChange(size, relativePosition) read without a null check.
			_box = renderCallback ?? new ContentBox<V>();
		}

		public string Family => _family;

		public double Size => _size;

		public FontStretches Stretch => _stretch;

		public FontStyles Style => _style;

		public FontWeights Weight => _weight;

		public TextDecorations Decorations => _decorations;

		public IBrush Background => _background;

		public IColor Color => _color;

		public ContentBox<V> Box => _box;

		/// <summary>
		/// Where the text stands about its origin (the anchor of its box).
		/// </summary>
		public RelativePositions RelativePosition => _box.Anchor;

		/// <summary>
		/// Texts carry no mesh parameters, so the interface reads null.
		/// </summary>
		IMeshParameters<V> IMaterial<V>.MeshParameters => null;

		/// <summary>
		/// Each CloneWithChange sets fields on the copy that Clone returns and leaves this material
		/// as it was.
		/// </summary>
		public TextMaterial<V> CloneWithChange(double size) => CloneWith<TextMaterial<V>>(m => m._size = size);

		public TextMaterial<V> CloneWithChange(IColor color) => CloneWith<TextMaterial<V>>(m => m._color = color);

		public TextMaterial<V> CloneWithChange(double size, RelativePositions relativePosition) => CloneWith<TextMaterial<V>>(m =>
		{
			m._size = size;
			// ContentBox cannot be changed, so the anchor changes by building a new box that
			// copies size, alignments, margin and background from the current one; for example a
			// centred box with margin 2 moved to RightTop keeps margin 2.
			m._box = new ContentBox<V>(_box.Size, relativePosition, _box.HorizontalAlignment, _box.VerticalAlignment, _box.Margin, _box.Background);
		});

		public TextMaterial<V> CloneWithChange(double size, IColor color) => CloneWith<TextMaterial<V>>(m =>
		{
			m._size = size;
			m._color = color;
		});

		public override void Serialize(ISerializationData data)
		{
			// Family and colour go through Add as objects, while size and the enums go through
			// AddValueType.
			data.Add(_family, nameof(Family));
			data.AddValueType(_size, nameof(Size));
			data.AddValueType(_stretch, nameof(Stretch));
			data.AddValueType(_style, nameof(Style));
			data.AddValueType(_weight, nameof(Weight));
			data.AddValueType(_decorations, nameof(Decorations));
			data.Add(_background, nameof(Background));
			data.Add(_color, nameof(Color));
			data.Add(_box, nameof(Box));
		}

		public new class Activator : Material.Activator
		{
			public override object CreateObject(IDeserializationData data) => new TextMaterial<V>();

			public override void FillProperties(IDeserializationData data, object item)
			{
				var material = (TextMaterial<V>)item;
				material._family = data.GetPropertyValue<string>(nameof(Family));
				// A file without a size reads as 1.0, and one without stretch, style, weight or
				// decorations reads them as Normal or None.
				material._size = data.GetPropertyValue(nameof(Size), 1.0);
				material._stretch = data.GetPropertyValue(nameof(Stretch), FontStretches.Normal);
				material._style = data.GetPropertyValue(nameof(Style), FontStyles.Normal);
				material._weight = data.GetPropertyValue(nameof(Weight), FontWeights.Normal);
				material._decorations = data.GetPropertyValue(nameof(Decorations), TextDecorations.None);
				material._background = data.GetPropertyValue<IBrush>(nameof(Background));
				material._color = data.GetPropertyValue<IColor>(nameof(Color));
				// A missing box is replaced by the default box, so the rule that every material
				// holds a box still holds after reading.
				material._box = data.GetPropertyValue<ContentBox<V>>(nameof(Box)) ?? new ContentBox<V>();
			}
		}
	}
}

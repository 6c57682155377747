/*
 * Shows a string as a scene node with a text material. Size takes the material's box when both its
 * sides are positive, and otherwise measures the string through the static TextMeasurement. Both
 * bounding-box methods build their corners from that size and the box anchor. Serialize writes the
 * value and the material, and the Activator builds an empty node through the protected
 * constructor, then reads both back.
 */
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// A scene node that shows a text. The text lies in the plane of the first two axes of the
	/// node's space, from its origin, placed by the box of its material.
	/// </summary>
	public class TextNode<V> : SceneNode<V>
		where V : struct
	{
		public static readonly IProperty ValueProperty;
		public static readonly IProperty MaterialProperty;

		string _value;
		TextMaterial<V> _material;

		static TextNode()
		{
			// A static constructor runs once per closed type, so each V gets its own pair of
			// property objects.
			ValueProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextNode<V>>(nameof(Value), true, false, new ResourceValue<string>("Text"));
			MaterialProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TextNode<V>>(nameof(Material), true, false, new ResourceValue<string>("Material"));
		}

		protected TextNode()
		{
		}

		public TextNode(string value, TextMaterial<V> material)
		{
			_value = value;
			_material = material;
		}

		/// <summary>
		/// Measures the texts; the program sets it.
		/// </summary>
		public static ITextMeasurement TextMeasurement { get; set; }

		public string Value
		{
			get => _value;
			// Strings are compared by value here, while Material below is compared by reference,
			// so an equal but distinct material still counts as a change.
			set => SetValue(nameof(Value), value != _value, value, ref _value);
		}

		public TextMaterial<V> Material
		{
			get => _material;
			set => SetValue(nameof(Material), !ReferenceEquals(value, _material), value, ref _material);
		}

		/// <summary>
		/// Only a null text falls back to the base name.
		/// </summary>
		public override string DefaultName => _value ?? base.DefaultName;

		/// <summary>
		/// The size of the text in the node's space: the box of the material, or the measured text
		/// when the box has no size.
		/// </summary>
		public Size2 Size
		{
			get
			{
				if (_material == null)
				{
					return Size2.Zero;
				}
				var box = _material.Box.Size;
				// Both sides must be positive: a box of 0 by 5 is ignored and the text is measured
				// instead.
				if (box.Width > 0.0 && box.Height > 0.0)
				{
					return box;
				}
				// Without a measurer or any text the size is zero, so the bounding boxes shrink to
				// the anchor corners.
				if (TextMeasurement == null || string.IsNullOrEmpty(_value))
				{
					return Size2.Zero;
				}
				return TextMeasurement.Measure(_value, _material.Family, _material.Size, _material.Weight, _material.Style, 0.0, 1.0);
			}
		}

		public override IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				foreach (var property in base.AvailableProperties)
				{
					yield return property;
				}
				yield return ValueProperty;
				yield return MaterialProperty;
			}
		}

		public override void GrowBoundingBoxByThisNode(ref V minCorner, ref V maxCorner, ITransformation<V, double> transformation)
		{
			var size = Size;
			// Without a material the anchor is Center, and Size is already zero.
			Spaces.GetTextCorners<V>(size, _material?.Box.Anchor ?? RelativePositions.Center, out V min, out V max);
			Spaces.GrowBox(ref minCorner, ref maxCorner, min, max, transformation);
		}

		public override OrientedBoundingBox<V> CreateOrientedBoundingBoxOfThisNode(ITransformation<V, double> transformation)
		{
			Spaces.GetTextCorners<V>(Size, _material?.Box.Anchor ?? RelativePositions.Center, out V min, out V max);
			return new OrientedBoundingBox<V>(Spaces.CreateBoundingBox(min, max), transformation);
		}

		public override OrientedBoundingBox<V> CreateOrientedBoundingBox(ITransformation<V, double> transformation)
		{
			// The box covers only this node's text; nothing from the children is added.
			return CreateOrientedBoundingBoxOfThisNode(transformation);
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(_value, nameof(Value));
			data.Add(_material, nameof(Material));
		}

		public new class Activator : SceneNode<V>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new TextNode<V>();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var node = (TextNode<V>)item;
				// The fields are written directly rather than through the setters, so loading
				// raises no property-change notifications.
				node._value = data.GetPropertyValue<string>(nameof(Value));
				node._material = data.GetPropertyValue<TextMaterial<V>>(nameof(Material));
			}
		}
	}
}

/*
 * Paints with one colour at a given opacity and depth-test setting. Two brushes count as equal
 * when all three values match. Clone makes a shallow copy. Serialize writes the three values by
 * name, and the nested Activator rebuilds a brush from those names.
 */
using System;
using LorsaRa.Common.Colors;
using LorsaRa.Common.XML;

namespace LorsaRa.Modelling.Materials
{
	/// <summary>
	/// What a surface or a curve is painted with.
	/// </summary>
	public interface IBrush : ICloneable, ISerializable
	{
		double Opacity { get; }

		/// <summary>
		/// False draws the brush over what lies in front of it.
		/// </summary>
		bool EnableDepthTest { get; }
	}

	/// <summary>
	/// A brush of one colour.
	/// </summary>
	public class ColorBrush : IBrush, IEquatable<ColorBrush>
	{
		public ColorBrush(IColor color, double opacity = 1.0, bool enableDepthTest = true)
		{
			Color = color;
			Opacity = opacity;
			EnableDepthTest = enableDepthTest;
		}

		public IColor Color { get; private set; }

		public double Opacity { get; private set; }

		public bool EnableDepthTest { get; private set; }

		public object Clone() => MemberwiseClone();

		/// <summary>
		/// The colours are compared with object.Equals, so two distinct colour objects match when
		/// the colour's own Equals says they do.
		/// </summary>
		public bool Equals(ColorBrush other) => other != null && Equals(Color, other.Color) && Opacity == other.Opacity && EnableDepthTest == other.EnableDepthTest;

		public override bool Equals(object obj) => Equals(obj as ColorBrush);

		public override int GetHashCode() => HashCode.Combine(Color, Opacity, EnableDepthTest);

		public void Serialize(ISerializationData data)
		{
			data.Add(Color, nameof(Color));
			data.AddValueType(Opacity, nameof(Opacity));
			data.AddValueType(EnableDepthTest, nameof(EnableDepthTest));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				// CanFillProperties is false, so the whole brush is built here. A stored file
				// without opacity or depth test gets 1.0 and true.
				return new ColorBrush(data.GetPropertyValue<IColor>(nameof(Color)), data.GetPropertyValue(nameof(Opacity), 1.0), data.GetPropertyValue(nameof(EnableDepthTest), true));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}

using System;
using System.Globalization;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// The width, depth and height of an item (in SI units) with the quality they are shown in.
	/// </summary>
	public class Dimensions<TQuality, T>
	{
		public Dimensions(TQuality quality, T width, T depth, T height)
		{
			Quality = quality;
			Width = width;
			Depth = depth;
			Height = height;
		}

		public TQuality Quality { get; }

		public T Width { get; }

		public T Depth { get; }

		public T Height { get; }

		/// <summary>
		/// "width x depth x height" in the quality, such as "1.2 x 0.3 x 0.08 m".
		/// </summary>
		public override string ToString()
		{
			if (Quality is IQuality<double> quality && Width is double width && Depth is double depth && Height is double height)
			{
				return string.Format(CultureInfo.CurrentCulture, "{0:0.###} x {1:0.###} x {2:0.###} {3}",
					quality.FromCoherent(width), quality.FromCoherent(depth), quality.FromCoherent(height), quality.Shortcut);
			}
			return $"{Width} x {Depth} x {Height}";
		}
	}

	/// <summary>
	/// The width, depth and height properties of an item shown and edited as one value.
	/// </summary>
	public class DimensionsProperty : Property, IProperty<Dimensions<IQuality<double>, double>>
	{
		private readonly IQuality<double> _quality;
		private readonly DynamicProperty _width;
		private readonly DynamicProperty _depth;
		private readonly DynamicProperty _height;

		public DimensionsProperty(string name, IQuality<double> quality, DynamicProperty width, DynamicProperty depth, DynamicProperty height)
			: base(name, null, typeof(IHaveDynamicProperties), null)
		{
			_quality = quality;
			_width = width;
			_depth = depth;
			_height = height;
		}

		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			if (owner is not IHaveDynamicProperties item)
			{
				if (throwExceptionIfNotFound)
				{
					throw new InvalidOperationException($"{owner?.GetType()} has no dynamic properties.");
				}
				value = null;
				return false;
			}
			value = new Dimensions<IQuality<double>, double>(_quality, item.Value<double>(_width), item.Value<double>(_depth), item.Value<double>(_height));
			return true;
		}

		protected override Type GetValueType(object owner) => typeof(Dimensions<IQuality<double>, double>);

		protected override void SetValue(object owner, object value)
		{
			if (owner is IHaveDynamicProperties item && value is Dimensions<IQuality<double>, double> dimensions)
			{
				item.SetValue(_width, dimensions.Width);
				item.SetValue(_depth, dimensions.Depth);
				item.SetValue(_height, dimensions.Height);
			}
		}
	}
}

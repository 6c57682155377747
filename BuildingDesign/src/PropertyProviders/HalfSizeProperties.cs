/*
 * Shows each whole extent of a flat shape or a solid as an editable double in meters, although the
 * shape stores half of it. HalfSizeProperty doubles the stored component on read and halves the
 * new value on write. Its subclasses read the half size into a new array and write it back as a
 * Size2 or Size3. The concrete classes only pick the component: 0 for width, 1 for height, 2 for
 * depth.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace BuildingDesign.PropertyProviders
{
	/// <summary>
	/// Edits one whole extent (twice the half size) of a flat shape or a solid, in meters: the
	/// component <c>index</c> of its half size.
	/// </summary>
	public abstract class HalfSizeProperty : Property
	{
		/// <summary>
		/// Index into the array that GetHalfSize returns; it must be below that array's length (2
		/// for flat shapes, 3 for solids).
		/// </summary>
		readonly int _index;

		protected HalfSizeProperty(string name, int index, Type ownerType)
			: base(name, "HalfSize", ownerType, new MetadataCollection())
		{
			_index = index;
			LorsaRa.Common.Metadata.Name.SetValue(Metadata, new ResourceValue<string>(name));
			LorsaRa.Common.Metadata.Quality[Metadata] = Base.Meter;
		}

		public override string PropertyName => "HalfSize";

		protected override Type GetValueType(object owner) => typeof(double);

		protected override object GetDefaultValue(object owner) => 0.0;

		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			double[] halfSize = GetHalfSize(owner);
			// GetHalfSize gives null when the owner is not of the type the subclass handles.
			if (halfSize == null)
			{
				if (throwExceptionIfNotFound)
				{
					throw new InvalidOperationException($"{owner?.GetType()} has no half size.");
				}
				value = null;
				return false;
			}
			// A stored half width of 1.5 reads as 3.0.
			value = 2.0 * halfSize[_index];
			return true;
		}

		protected override void SetValue(object owner, object value)
		{
			double[] halfSize = GetHalfSize(owner);
			// The array is a new copy, so changing it alone leaves the owner untouched until
			// SetHalfSize writes it back. Setting a width of 4.0 stores 2.0, and the other
			// components keep their values.
			halfSize[_index] = (double)value / 2.0;
			SetHalfSize(owner, halfSize);
		}

		protected abstract double[] GetHalfSize(object owner);

		protected abstract void SetHalfSize(object owner, double[] halfSize);
	}

	/// <summary>
	/// The whole width or height of a rectangle or an ellipse.
	/// </summary>
	public abstract class HalfSize2Property : HalfSizeProperty
	{
		protected HalfSize2Property(string name, int index)
			: base(name, index, typeof(FlatShape<Vector3>))
		{
		}

		/// <summary>
		/// Returns a new array on each call, or null when the owner is not a
		/// FlatShape&lt;Vector3&gt;.
		/// </summary>
		protected override double[] GetHalfSize(object owner) => owner is FlatShape<Vector3> shape ? new[] { shape.HalfSize.Width, shape.HalfSize.Height } : null;

		protected override void SetHalfSize(object owner, double[] halfSize) => ((FlatShape<Vector3>)owner).HalfSize = new Size2(halfSize[0], halfSize[1]);
	}

	public class HalfSize2WidthProperty : HalfSize2Property
	{
		public HalfSize2WidthProperty()
			: base("Width", 0)
		{
		}
	}

	public class HalfSize2HeightProperty : HalfSize2Property
	{
		public HalfSize2HeightProperty()
			: base("Height", 1)
		{
		}
	}

	/// <summary>
	/// The whole width, height or depth of a cuboid or an ellipsoid.
	/// </summary>
	public abstract class HalfSize3Property : HalfSizeProperty
	{
		protected HalfSize3Property(string name, int index)
			: base(name, index, typeof(IGeometryWithHalfSize3))
		{
		}

		/// <summary>
		/// Returns a new array on each call, or null when the owner is not an
		/// IGeometryWithHalfSize3.
		/// </summary>
		protected override double[] GetHalfSize(object owner) => owner is IGeometryWithHalfSize3 solid ? new[] { solid.HalfSize.Width, solid.HalfSize.Height, solid.HalfSize.Depth } : null;

		protected override void SetHalfSize(object owner, double[] halfSize) => ((IGeometryWithHalfSize3)owner).HalfSize = new Size3(halfSize[0], halfSize[1], halfSize[2]);
	}

	public class HalfSize3WidthProperty : HalfSize3Property
	{
		public HalfSize3WidthProperty()
			: base("Width", 0)
		{
		}
	}

	public class HalfSize3HeightProperty : HalfSize3Property
	{
		public HalfSize3HeightProperty()
			: base("Height", 1)
		{
		}
	}

	public class HalfSize3DepthProperty : HalfSize3Property
	{
		public HalfSize3DepthProperty()
			: base("Depth", 2)
		{
		}
	}
}

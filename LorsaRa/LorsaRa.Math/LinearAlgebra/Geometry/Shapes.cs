using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
	/// <summary>
	/// The base of the flat shapes of a size made in the plane of the first two axes and placed by
	/// their transformation.
	/// </summary>
	public abstract class FlatShape<V> : GeometryWithTransformation<V>, IGeometryWithBorderCorners<V>, IGeometryWithBorderMode
	{
		private protected static readonly VectorSpace<V> S = VectorSpace<V>.Instance;

		Size2 _halfSize;
		OriginLocation _originLocation;
		GeometryWithBorderModes _mode;

		protected FlatShape(Size2 halfSize, OriginLocation originLocation, GeometryWithBorderModes mode)
		{
			_halfSize = halfSize;
			_originLocation = originLocation;
			_mode = mode;
		}

		/// <summary>
		/// Half the width (along the first axis) and height (along the second).
		/// </summary>
		public Size2 HalfSize
		{
			get => _halfSize;
			set
			{
				if (SetValue(nameof(HalfSize), value, ref _halfSize))
				{
					OnPropertyChanged(nameof(Size));
					OnMeshChanged();
				}
			}
		}

		/// <summary>
		/// The width and height.
		/// </summary>
		public Size2 Size
		{
			get => new Size2(_halfSize.Width * 2, _halfSize.Height * 2);
			set => HalfSize = value / 2.0;
		}

		public OriginLocation OriginLocation
		{
			get => _originLocation;
			set
			{
				if (SetValue(nameof(OriginLocation), value, ref _originLocation))
				{
					OnMeshChanged();
				}
			}
		}

		public GeometryWithBorderModes Mode
		{
			get => _mode;
			set => SetValue(nameof(Mode), value, ref _mode);
		}

		public bool HasArea => _halfSize.Width > 0 && _halfSize.Height > 0;

		public override int Dimension => S.Dimension;

		public override bool IsTransformable => true;

		/// <summary>
		/// The middle of the shape before its transformation (the origin lies where
		/// <see cref="OriginLocation"/> says).
		/// </summary>
		public V NonTransformMiddle
		{
			get
			{
				switch (_originLocation)
				{
					case OriginLocation.BottomLeft:
						return Point(_halfSize.Width, _halfSize.Height);
					case OriginLocation.BottomCenter:
						return Point(0, _halfSize.Height);
					default:
						return S.Zero;
				}
			}
		}

		/// <summary>
		/// The middle, transformed.
		/// </summary>
		public V Middle => Transformation == null ? NonTransformMiddle : Transformation.TransformPoint(NonTransformMiddle);

		protected V Point(double x1, double x2) => S.Set(S.Set(S.Zero, 0, x1), 1, x2);

		/// <summary>
		/// The points of the outline before the transformation, counterclockwise.
		/// </summary>
		protected abstract V[] LocalOutline(int segments);

		/// <summary>
		/// The corners of the outline, transformed.
		/// </summary>
		public V[] TransformedCorners
		{
			get
			{
				V[] corners = Corners;
				Transformation?.TransformPoints(corners);
				return corners;
			}
		}

		/// <summary>
		/// The corners before the transformation.
		/// </summary>
		public abstract V[] Corners { get; }

		public V[] BorderCorners => TransformedCorners;

		protected override void GrowLocalBoundingBox(ref V minCorner, ref V maxCorner)
		{
			foreach (V p in LocalOutline(64))
			{
				minCorner = S.Min(minCorner, p);
				maxCorner = S.Max(maxCorner, p);
			}
		}

		public override void GrowBoundingBox(ref V minCorner, ref V maxCorner, ITransformation<V, double> transformation)
		{
			ITransformation<V, double> total = Total(transformation);
			foreach (V p in LocalOutline(64))
			{
				V q = total == null ? p : total.TransformPoint(p);
				minCorner = S.Min(minCorner, q);
				maxCorner = S.Max(maxCorner, q);
			}
		}

		public override void AddSnapData(SnapData<V> snapData)
		{
			V[] corners = TransformedCorners;
			snapData.Corners.AddRange(corners);
			snapData.Corners.Add(Middle);
			snapData.Edges.AddRange(PolylineBase<V>.CreateTupleSegments(corners, true));
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			return other is FlatShape<V> shape && shape.GetType() == GetType() && shape._originLocation == _originLocation
				&& System.Math.Abs(shape._halfSize.Width - _halfSize.Width) <= tolerances.DistanceTolerance
				&& System.Math.Abs(shape._halfSize.Height - _halfSize.Height) <= tolerances.DistanceTolerance
				&& Equals(shape.Transformation, Transformation);
		}

		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_halfSize.Width));
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_halfSize.Height));
			hash.ValueHashCodes.Add((byte)_originLocation);
			hash.ValueHashCodes.Add((byte)_mode);
			if (Transformation is MatrixD3 m)
			{
				foreach (double value in new[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33, m.M41, m.M42, m.M43 })
				{
					hash.ValueHashCodes.AddRange(BitConverter.GetBytes(value));
				}
			}
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_halfSize, nameof(HalfSize));
			data.AddValueType(_originLocation, nameof(OriginLocation));
			data.AddValueType(_mode, nameof(Mode));
			SerializeTransformation(data);
		}

		/// <summary>
		/// Fills the size, origin, mode and transformation written by <see cref="Serialize"/>.
		/// </summary>
		public abstract class FlatShapeActivator : Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				var shape = (FlatShape<V>)item;
				shape._halfSize = data.GetPropertyValue(nameof(HalfSize), shape._halfSize);
				shape._originLocation = data.GetPropertyValue(nameof(OriginLocation), shape._originLocation);
				shape._mode = data.GetPropertyValue(nameof(Mode), shape._mode);
				shape.DeserializeTransformation(data);
			}
		}
	}

	/// <summary>
	/// A rectangle in the plane of the first two axes, placed by its transformation.
	/// </summary>
	public abstract class Rectangle<V> : FlatShape<V>
	{
		public static readonly IProperty SizeProperty = PropertyHelper.PropertyOf<Rectangle<V>>(nameof(Size));

		protected Rectangle(Size2 size, OriginLocation originLocation, GeometryWithBorderModes mode)
			: base(size / 2.0, originLocation, mode)
		{
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { SizeProperty });

		public override V[] Corners => LocalOutline(4);

		/// <summary>
		/// The four corners from the lower left, counterclockwise.
		/// </summary>
		protected override V[] LocalOutline(int segments)
		{
			V m = NonTransformMiddle;
			double w = HalfSize.Width, h = HalfSize.Height;
			return new[] { S.Add(m, Point(-w, -h)), S.Add(m, Point(w, -h)), S.Add(m, Point(w, h)), S.Add(m, Point(-w, h)) };
		}
	}

	/// <summary>
	/// An ellipse in the plane of the first two axes, placed by its transformation.
	/// </summary>
	public abstract class Ellipse<V> : FlatShape<V>, ICircumference
	{
		public static readonly IProperty SizeProperty = PropertyHelper.PropertyOf<Ellipse<V>>(nameof(Size));

		protected Ellipse(Size2 size, OriginLocation originLocation, GeometryWithBorderModes mode)
			: base(size / 2.0, originLocation, mode)
		{
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { SizeProperty });

		public bool IsCircle => System.Math.Abs(HalfSize.Width - HalfSize.Height) <= 1e-12 * (1 + HalfSize.Width);

		/// <summary>
		/// The length of the outline (Ramanujan's approximation).
		/// </summary>
		public double Circumference
		{
			get
			{
				double a = HalfSize.Width, b = HalfSize.Height;
				double h = (a - b) * (a - b) / ((a + b) * (a + b));
				return a + b == 0 ? 0 : System.Math.PI * (a + b) * (1 + 3 * h / (10 + System.Math.Sqrt(4 - 3 * h)));
			}
		}

		/// <summary>
		/// The ends of the axes: right, top, left, bottom.
		/// </summary>
		public override V[] Corners => LocalOutline(4);

		/// <summary>
		/// The first coordinate of the point of the ellipse of the half width
		/// <paramref name="halfWidth"/> at the angle whose cosine is <paramref name="cos"/>.
		/// </summary>
		public static double PositionX1(double halfWidth, double cos) => halfWidth * cos;

		/// <summary>
		/// The second coordinate of the point at the angle whose sine is <paramref name="sin"/>.
		/// </summary>
		public static double PositionX2(double halfHeight, double sin) => halfHeight * sin;

		protected override V[] LocalOutline(int segments)
		{
			segments = System.Math.Max(3, segments);
			V m = NonTransformMiddle;
			var points = new V[segments];
			for (int i = 0; i < segments; i++)
			{
				double a = 2 * System.Math.PI * i / segments;
				points[i] = S.Add(m, Point(PositionX1(HalfSize.Width, System.Math.Cos(a)), PositionX2(HalfSize.Height, System.Math.Sin(a))));
			}
			return points;
		}

		/// <summary>
		/// The number of segments of the outline for the curve mesher.
		/// </summary>
		protected int SegmentsCount(IParametricCurveMesher mesher)
		{
			return System.Math.Max(MeshParameters<V>.MinMeshStep, mesher?.SegmentsCount(Circumference, 2 * System.Math.PI) ?? 36);
		}
	}
}

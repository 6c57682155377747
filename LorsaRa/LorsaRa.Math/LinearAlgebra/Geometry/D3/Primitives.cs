using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// An axis aligned box in three dimensions.
	/// </summary>
	public class BoundingBox : BoundingBox<Vector3>
	{
		public BoundingBox()
		{
		}

		public BoundingBox(Vector3 position, Vector3 halfSize)
			: base(position, halfSize)
		{
		}

		/// <summary>
		/// The box of the points; null when there is none.
		/// </summary>
		public static BoundingBox FromPoints(IEnumerable<Vector3> points)
		{
			var box = new BoundingBox();
			foreach (Vector3 point in points)
			{
				box.Include(point);
			}
			return box.IsEmpty ? null : box;
		}

		/// <summary>
		/// The box from <paramref name="minCorner"/> to <paramref name="maxCorner"/>.
		/// </summary>
		public static BoundingBox FromCorners(Vector3 minCorner, Vector3 maxCorner)
		{
			return new BoundingBox { MinCorner = minCorner, MaxCorner = maxCorner };
		}

		/// <summary>
		/// The eight corners of the box from <paramref name="minCorner"/> to
		/// <paramref name="maxCorner"/>: the first four with the min X3.
		/// </summary>
		public static Vector3[] CreateCorners(Vector3 minCorner, Vector3 maxCorner)
		{
			return FromCorners(minCorner, maxCorner).Corners;
		}
	}

	/// <summary>
	/// A plane <c>Normal · p + D = 0</c> (its points on the side the normal points to have a
	/// positive <c>Normal · p + D</c>).
	/// </summary>
	public class Plane : Geometry<Vector3>, IPlanarGeometry
	{
		Vector3 _normal;
		double _d;

		public Plane()
			: this(Vector3.Zero, Vector3.E2)
		{
		}

		/// <summary>
		/// The plane through <paramref name="point"/> with the normal <paramref name="normal"/>
		/// (normalized).
		/// </summary>
		public Plane(Vector3 point, Vector3 normal)
		{
			_normal = normal.Normalized;
			_d = DistanceFromOrigin(point, _normal);
		}

		public Vector3 Normal
		{
			get => _normal;
			set => SetValue(nameof(Normal), value, ref _normal);
		}

		public double D
		{
			get => _d;
			set => SetValue(nameof(D), value, ref _d);
		}

		public override int Dimension => 3;

		public override string Name => nameof(Plane);

		public override bool IsTransformable => true;

		Vector3 IPlanarGeometry.PlaneNormal => _normal;

		double IPlanarGeometry.PlaneD => _d;

		Plane IPlanarGeometry.Plane => this;

		public Vector3 ProjectPointOnPlane(Vector3 point) => ProjectPointOnPlane(_normal, _d, point);

		public override void GrowBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
		{
		}

		public override void AddSnapData(SnapData<Vector3> snapData)
		{
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			Vector3 normal = _normal;
			double d = _d;
			if (transformation != null)
			{
				Transform(transformation, ref normal, ref d);
			}
			return new PlaneIntersectable(normal, d);
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			return other is Plane plane && plane._normal.VectorEqual(_normal, tolerances.AngleTolerance) && DoubleHelper.Equal(plane._d, _d, tolerances.DistanceTolerance);
		}

		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_normal.X1));
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_normal.X2));
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_normal.X3));
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_d));
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_normal, nameof(Normal));
			data.AddValueType(_d, nameof(D));
		}

		protected override void DoTransform(ITransformation<Vector3, double> transformation)
		{
			Transform(transformation, ref _normal, ref _d);
		}

		#region Static

		/// <summary>
		/// The unit normal of the plane through three points (counterclockwise about it); NaN for
		/// collinear points.
		/// </summary>
		public static Vector3 NormalFromPoints(Vector3 a, Vector3 b, Vector3 c)
		{
			Vector3 normal = (b - a).CrossProduct(c - a);
			return normal.IsZero ? Vector3.NaN : normal.Normalized;
		}

		/// <summary>
		/// D of the plane through <paramref name="point"/> with the unit <paramref name="normal"/>:
		/// <c>-normal · point</c>.
		/// </summary>
		public static double DistanceFromOrigin(Vector3 point, Vector3 normal)
		{
			return -normal.DotProduct(point);
		}

		/// <summary>
		/// The distance of <paramref name="point"/> from the plane.
		/// </summary>
		public static double PointDistance(Vector3 normal, double d, Vector3 point)
		{
			return System.Math.Abs(normal.DotProduct(point) + d);
		}

		public static Vector3 ProjectPointOnPlane(Vector3 normal, double d, Vector3 point)
		{
			return point - normal * (normal.DotProduct(point) + d);
		}

		/// <summary>
		/// The part of <paramref name="vector"/> parallel to the plane with the unit normal.
		/// </summary>
		public static Vector3 ProjectVectorOnPlane(Vector3 normal, Vector3 vector)
		{
			return vector - normal * normal.DotProduct(vector);
		}

		/// <summary>
		/// Moves the plane by the transformation.
		/// </summary>
		public static void Transform(ITransformation<Vector3, double> transformation, ref Vector3 normal, ref double d)
		{
			Vector3 point = transformation.TransformPoint(normal * -d);
			// A normal goes with the inverse transposed matrix: the normal of two vectors in the
			// plane, transformed, keeps its side.
			Vector3 u = normal.Perpendicular;
			Vector3 v = normal.CrossProduct(u);
			Vector3 tu = transformation.TransformVector(u);
			Vector3 tv = transformation.TransformVector(v);
			Vector3 n = tu.CrossProduct(tv);
			if (n.DotProduct(transformation.TransformVector(normal)) < 0)
			{
				n.Negate();
			}
			normal = n.Normalized;
			d = DistanceFromOrigin(point, normal);
		}

		/// <summary>
		/// The point where the part <paramref name="pointValidation"/> of the line meets the plane;
		/// false (and <paramref name="result"/> kept) when they are parallel or the point lies
		/// outside the part.
		/// </summary>
		public static bool IntersectionPoint(Vector3 normal, double d, Vector3 lineStart, Vector3 lineDirection, LineTypes pointValidation, double epsilon, ref Vector3 result)
		{
			double denominator = normal.DotProduct(lineDirection);
			if (System.Math.Abs(denominator) < epsilon * System.Math.Max(1e-300, lineDirection.Norm))
			{
				return false;
			}
			double t = -(normal.DotProduct(lineStart) + d) / denominator;
			if (!Geometry.Helper.IsOnLine(pointValidation, t, epsilon / lineDirection.Norm))
			{
				return false;
			}
			result = lineStart + lineDirection * t;
			return true;
		}

		/// <summary>
		/// The point where the line meets the horizontal plane X2 = <paramref name="x2"/> (the plane
		/// of the axes 3 and 1).
		/// </summary>
		public static bool Plane31Intersection(double x2, Vector3 lineStart, Vector3 lineDirection, LineTypes lineType, ref Vector3 result)
		{
			return IntersectionPoint(Vector3.E2, -x2, lineStart, lineDirection, lineType, 1e-12, ref result);
		}

		#endregion

		public new class Activator : Geometry<Vector3>.Activator
		{
			public override bool CanFillProperties => false;

			public override object CreateObject(IDeserializationData data)
			{
				var plane = new Plane();
				plane._normal = data.GetPropertyValue(nameof(Normal), Vector3.E2);
				plane._d = data.GetPropertyValue(nameof(D), 0.0);
				return plane;
			}

			public override void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// The intersectable of a plane.
	/// </summary>
	public class PlaneIntersectable : IIntersectable<Vector3>
	{
		readonly Vector3 _normal;
		readonly double _d;

		public PlaneIntersectable(Vector3 normal, double d)
		{
			_normal = normal;
			_d = d;
		}

		public void IntersectionPoints(List<PointIntersection<Vector3>> buffer, Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			Vector3 point = Vector3.NaN;
			if (Plane.IntersectionPoint(_normal, _d, lineStart, lineDirection, lineType, tolerance, ref point))
			{
				buffer.Add(new PointIntersection<Vector3>(point, _normal));
			}
		}

		public bool Intersects(Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			Vector3 point = Vector3.NaN;
			return Plane.IntersectionPoint(_normal, _d, lineStart, lineDirection, lineType, tolerance, ref point);
		}

		public bool Intersects(Vector3 point, double tolerance = 1e-6) => SurfaceContains(point, tolerance);

		public bool CurveContains(Vector3 point, double tolerance) => false;

		public bool SurfaceContains(Vector3 point, double tolerance) => Plane.PointDistance(_normal, _d, point) <= tolerance;

		public bool SolidContains(Vector3 point, double tolerance) => _normal.DotProduct(point) + _d <= tolerance;
	}

	/// <summary>
	/// A line from <see cref="Start"/> to <see cref="End"/>; <see cref="Type"/> tells how far it
	/// reaches (a segment, a ray, a whole line) and how it is shown.
	/// </summary>
	public class Line : Geometry<Vector3>, ILine<Vector3>
	{
		public static readonly IProperty TypeProperty = PropertyHelper.PropertyOf<Line>(nameof(Type));

		Vector3 _start;
		Vector3 _end;
		LineTypes _type;

		public Line(Vector3 start, Vector3 end)
			: this(start, end, LineTypes.Segment)
		{
		}

		public Line(Vector3 start, Vector3 end, LineTypes type)
		{
			_start = start;
			_end = end;
			_type = type;
		}

		/// <summary>
		/// With <paramref name="endIsDirection"/> the second point is the direction from the start.
		/// </summary>
		public Line(Vector3 start, Vector3 end, bool endIsDirection, LineTypes type)
			: this(start, endIsDirection ? start + end : end, type)
		{
		}

		public Vector3 Start
		{
			get => _start;
			set => SetValue(nameof(Start), value, ref _start);
		}

		public Vector3 End
		{
			get => _end;
			set => SetValue(nameof(End), value, ref _end);
		}

		public Vector3 Direction => _end - _start;

		public LineTypes Type
		{
			get => _type;
			set => SetValue(nameof(Type), value, ref _type);
		}

		public double Length => _start.Distance(_end);

		public override int Dimension => 3;

		public override string Name => nameof(Line);

		public override bool IsTransformable => true;

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { TypeProperty });

		public void Mesh(IMesh<Vector3> mesh, ICurveMeshParameters<Vector3> parameters)
		{
			if (_start.IsNaN() || _end.IsNaN())
			{
				return;
			}
			int count = parameters?.CurveMesher?.SegmentsCount(Length, 0) ?? 1;
			var points = new Vector3[count + 1];
			for (int i = 0; i <= count; i++)
			{
				points[i] = _start + Direction * ((double)i / count);
			}
			mesh.AddCurvePart(points, false, parameters?.RequiredCurveChannels);
		}

		public override void GrowBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
		{
			if (!_start.IsNaN() && !_end.IsNaN())
			{
				Helper.Grow(new[] { _start, _end }, ref minCorner, ref maxCorner, transformation);
			}
		}

		public override void AddSnapData(SnapData<Vector3> snapData)
		{
			snapData.Corners.Add(_start);
			snapData.Corners.Add(_end);
			snapData.Edges.Add(new PointTuple<Vector3>(_start, _end));
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			Vector3 start = transformation == null ? _start : transformation.TransformPoint(_start);
			Vector3 end = transformation == null ? _end : transformation.TransformPoint(_end);
			return new Polyline.PolylineIntersectable(new[] { start, end }, false);
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			return other is Line line && line._type == _type && line._start.VectorEqual(_start, tolerances.DistanceTolerance) && line._end.VectorEqual(_end, tolerances.DistanceTolerance);
		}

		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			foreach (double value in new[] { _start.X1, _start.X2, _start.X3, _end.X1, _end.X2, _end.X3 })
			{
				hash.ValueHashCodes.AddRange(BitConverter.GetBytes(value));
			}
			hash.ValueHashCodes.Add((byte)_type);
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_start, nameof(Start));
			data.AddValueType(_end, nameof(End));
			data.AddValueType(_type, nameof(Type));
		}

		protected override void DoTransform(ITransformation<Vector3, double> transformation)
		{
			_start = transformation.TransformPoint(_start);
			_end = transformation.TransformPoint(_end);
		}

		#region Static

		/// <summary>
		/// True when <paramref name="point"/> lies on the part <paramref name="lineType"/> of the line
		/// within <paramref name="tolerance"/>.
		/// </summary>
		public static bool Contains(Vector3 lineStart, Vector3 lineDirection, LineTypes lineType, Vector3 point, double tolerance)
		{
			double lengthSquared = lineDirection.NormSquared;
			if (lengthSquared == 0)
			{
				return point.Distance(lineStart) <= tolerance;
			}
			double t = (point - lineStart).DotProduct(lineDirection) / lengthSquared;
			if (!Geometry.Helper.IsOnLine(lineType, t, tolerance / System.Math.Sqrt(lengthSquared)))
			{
				return false;
			}
			return (lineStart + lineDirection * t).Distance(point) <= tolerance;
		}

		/// <summary>
		/// The distance of <paramref name="point"/> from the segment from <paramref name="a"/> to
		/// <paramref name="b"/>.
		/// </summary>
		public static double SegmentDistance(Vector3 a, Vector3 b, Vector3 point)
		{
			Vector3 ab = b - a;
			double lengthSquared = ab.NormSquared;
			double t = lengthSquared == 0 ? 0 : System.Math.Clamp((point - a).DotProduct(ab) / lengthSquared, 0, 1);
			return (a + ab * t).Distance(point);
		}

		/// <summary>
		/// The point where the two lines (each limited by its type) meet, closer to each other than
		/// <paramref name="tolerance"/>: the middle of the closest points. False for parallel lines.
		/// </summary>
		public static bool LinesIntersectionPoint(Vector3 start1, Vector3 direction1, LineTypes type1, Vector3 start2, Vector3 direction2, LineTypes type2, double tolerance, ref Vector3 result)
		{
			if (!ClosestParameters(start1, direction1, start2, direction2, out double t1, out double t2))
			{
				return false;
			}
			if (!Geometry.Helper.IsOnLine(type1, t1, tolerance / direction1.Norm) || !Geometry.Helper.IsOnLine(type2, t2, tolerance / direction2.Norm))
			{
				return false;
			}
			Vector3 p1 = start1 + direction1 * t1;
			Vector3 p2 = start2 + direction2 * t2;
			if (p1.Distance(p2) > tolerance)
			{
				return false;
			}
			result = (p1 + p2) / 2.0;
			return true;
		}

		/// <summary>
		/// The parameters of the closest points of two lines; false when they are parallel.
		/// </summary>
		static bool ClosestParameters(Vector3 start1, Vector3 direction1, Vector3 start2, Vector3 direction2, out double t1, out double t2)
		{
			Vector3 w = start1 - start2;
			double a = direction1.DotProduct(direction1);
			double b = direction1.DotProduct(direction2);
			double c = direction2.DotProduct(direction2);
			double d = direction1.DotProduct(w);
			double e = direction2.DotProduct(w);
			double denominator = a * c - b * b;
			if (a == 0 || c == 0 || System.Math.Abs(denominator) <= 1e-14 * a * c)
			{
				t1 = t2 = double.NaN;
				return false;
			}
			t1 = (b * e - c * d) / denominator;
			t2 = (a * e - b * d) / denominator;
			return true;
		}

		/// <summary>
		/// The point where the segments a1-a2 and b1-b2 cross or touch (within the tolerance),
		/// including where an end of one lies on the other.
		/// </summary>
		public static bool SegmentsIntersection(Vector3 a1, Vector3 a2, Vector3 b1, Vector3 b2, double tolerance, out Vector3 point)
		{
			point = Vector3.NaN;
			if (LinesIntersectionPoint(a1, a2 - a1, LineTypes.Segment, b1, b2 - b1, LineTypes.Segment, tolerance, ref point))
			{
				return true;
			}
			// Parallel (overlapping) segments meet where an end of one lies on the other.
			foreach (var (p, s, e) in new[] { (b1, a1, a2), (b2, a1, a2), (a1, b1, b2), (a2, b1, b2) })
			{
				if (SegmentDistance(s, e, p) <= tolerance)
				{
					point = p;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The point where the line meets the vertical line X1 = <paramref name="x1"/> (in the plane
		/// of the first two coordinates).
		/// </summary>
		public static bool XValueIntersection(double x1, Vector3 lineStart, Vector3 lineDirection, LineTypes lineType, double tolerance, ref Vector3 result)
		{
			return Plane.IntersectionPoint(Vector3.E1, -x1, lineStart, lineDirection, lineType, tolerance, ref result);
		}

		/// <summary>
		/// The point where the line meets the horizontal line X2 = <paramref name="x2"/> (in the
		/// plane of the first two coordinates).
		/// </summary>
		public static bool YValueIntersection(double x2, Vector3 lineStart, Vector3 lineDirection, LineTypes lineType, double tolerance, ref Vector3 result)
		{
			return Plane.IntersectionPoint(Vector3.E2, -x2, lineStart, lineDirection, lineType, tolerance, ref result);
		}

		#endregion

		public new class Activator : Geometry<Vector3>.Activator
		{
			public override bool CanFillProperties => false;

			public override object CreateObject(IDeserializationData data)
			{
				return new Line(data.GetPropertyValue(nameof(Start), Vector3.Zero), data.GetPropertyValue(nameof(End), Vector3.Zero), data.GetPropertyValue(nameof(Type), LineTypes.Segment));
			}

			public override void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// A point (drawn as a marker).
	/// </summary>
	public class Point : Geometry<Vector3>
	{
		Vector3 _position;

		public Point()
		{
		}

		public Point(Vector3 position)
		{
			_position = position;
		}

		public Vector3 Position
		{
			get => _position;
			set => SetValue(nameof(Position), value, ref _position);
		}

		public override int Dimension => 3;

		public override string Name => nameof(Point);

		public override bool IsTransformable => true;

		public override void GrowBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
		{
			Helper.Grow(transformation == null ? _position : transformation.TransformPoint(_position), ref minCorner, ref maxCorner);
		}

		public override void AddSnapData(SnapData<Vector3> snapData)
		{
			snapData.Corners.Add(_position);
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			return new PointIntersectable(transformation == null ? _position : transformation.TransformPoint(_position));
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			return other is Point point && point._position.VectorEqual(_position, tolerances.DistanceTolerance);
		}

		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_position.X1));
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_position.X2));
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_position.X3));
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_position, nameof(Position));
		}

		protected override void DoTransform(ITransformation<Vector3, double> transformation)
		{
			_position = transformation.TransformPoint(_position);
		}

		public new class Activator : Geometry<Vector3>.Activator
		{
			public override bool CanFillProperties => false;

			public override object CreateObject(IDeserializationData data) => new Point(data.GetPropertyValue(nameof(Position), Vector3.Zero));

			public override void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}

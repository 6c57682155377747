using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// A planar polygon: its corners in order, counterclockwise seen from the side its normal
	/// points to.
	/// </summary>
	public class Polygon : PolylineBase<Vector3>, IExtrudable, IGeometryWithBorderMode, IGeometryWithBorder<ICurve<Vector3>, Vector3>, IMeshable<ICurveMeshParameters<Vector3>, Vector3>
	{
		Vector3? _normal;
		double? _d;
		GeometryWithBorderModes _mode;

		public Polygon()
			: base(new NotifyChangeList<Vector3>(false))
		{
		}

		public Polygon(INotifyChangedList<Vector3> points)
			: base(points)
		{
		}

		public Polygon(IEnumerable<Vector3> points)
			: base(points)
		{
		}

		protected override bool IsClosed => true;

		public override string Name => nameof(Polygon);

		public GeometryWithBorderModes Mode
		{
			get => _mode;
			set => SetValue(nameof(Mode), value, ref _mode);
		}

		/// <summary>
		/// The unit normal by Newell's method; NaN for a degenerate polygon.
		/// </summary>
		public Vector3 PlaneNormal => _normal ??= Helper.NewellsNormal(Points);

		public double PlaneD => _d ??= PlaneNormal.IsNaN() ? double.NaN : Plane.DistanceFromOrigin(Helper.PolygonCentroid(Points), PlaneNormal);

		public Plane Plane => new Plane(Middle, PlaneNormal);

		/// <summary>
		/// The centroid of the area.
		/// </summary>
		public Vector3 Middle => Helper.PolygonCentroid(Points);

		public double Area => System.Math.Abs(Helper.PolygonArea(Points, PlaneNormal));

		public bool IsConvex => Helper.IsPolygonConvex(Points);

		public bool IsValidSurface => Points.Count > 2 && !PlaneNormal.IsNaN();

		public IEnumerable<ICurve<Vector3>> Border => TupleSegments.Select(s => (ICurve<Vector3>)new Line(s.Point1, s.Point2));

		public override void InvalidateCachedValues()
		{
			base.InvalidateCachedValues();
			_normal = null;
			_d = null;
		}

		/// <summary>
		/// Removes the corners lying on the line of their neighbours.
		/// </summary>
		public void RemoveColinearEdges()
		{
			var points = Helper.RemoveColinearPoints(Points, true, 1e-9);
			if (points.Count == Points.Count)
			{
				return;
			}
			using (Points.SuppressChangeNotifications())
			{
				Points.Clear();
				foreach (Vector3 point in points)
				{
					Points.Add(point);
				}
			}
			InvalidateCachedValues();
			OnMeshChanged();
		}

		/// <summary>
		/// Meshes the polygon: a surface mesh gets the polygon (split into parts no larger than
		/// the mesher's part size), a polyline mesh its outline.
		/// </summary>
		public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			if (!IsValidSurface)
			{
				return;
			}
			if (mesh is ISurface<Vector3>)
			{
				Helper.MeshPlanarPolygon(Points, PlaneNormal, null, mesh, parameters.SurfaceMesher?.MaxPartSize ?? double.PositiveInfinity, parameters.RequiredSurfaceChannels);
			}
			else
			{
				Mesh(mesh, (ICurveMeshParameters<Vector3>)parameters);
			}
		}

		public void Mesh(IMesh<Vector3> mesh, ICurveMeshParameters<Vector3> parameters)
		{
			if (Points.Count > 1)
			{
				mesh.AddCurvePart(Points, true, parameters?.RequiredCurveChannels);
			}
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			return new PolygonsIntersectable(new[] { Points }, transformation, false);
		}

		#region Static

		/// <summary>
		/// The intersectable of the polygon <paramref name="points"/>.
		/// </summary>
		public static IIntersectable<Vector3> CreatePolygonIntersectable(IList<Vector3> points)
		{
			return new PolygonsIntersectable(new[] { points }, null, false);
		}

		/// <summary>
		/// The intersectable of the closed outline of the polygon <paramref name="points"/>.
		/// </summary>
		public static Polyline.PolylineIntersectable CreatePolylineIntersectable(IList<Vector3> points)
		{
			return new Polyline.PolylineIntersectable(points, true);
		}

		/// <summary>
		/// Moves each edge of the polygon in its plane by the matching offset (outwards for a
		/// positive one) and puts the corners where the moved edges meet.
		/// </summary>
		public static void Extend(IList<Vector3> points, Vector3 normal, double[] offsets)
		{
			int count = points.Count;
			if (count < 3 || normal.IsNaN())
			{
				return;
			}
			// The outward side of an edge is direction × normal for a counterclockwise polygon.
			double orientation = Helper.PolygonArea(points, normal) < 0 ? -1 : 1;
			var starts = new Vector3[count];
			var directions = new Vector3[count];
			for (int i = 0; i < count; i++)
			{
				Vector3 direction = points[(i + 1) % count] - points[i];
				Vector3 outward = direction.CrossProduct(normal) * orientation;
				outward = outward.IsZero ? Vector3.Zero : outward.Normalized;
				double offset = offsets.Length == 0 ? 0 : offsets[System.Math.Min(i, offsets.Length - 1)];
				starts[i] = points[i] + outward * offset;
				directions[i] = direction;
			}
			var result = new Vector3[count];
			for (int i = 0; i < count; i++)
			{
				int previous = (i + count - 1) % count;
				Vector3 corner = Vector3.NaN;
				if (!Line.LinesIntersectionPoint(starts[previous], directions[previous], LineTypes.Infinite, starts[i], directions[i], LineTypes.Infinite, 1e-6 * (1 + directions[i].Norm), ref corner))
				{
					// Parallel edges: the corner moves with the edge it starts.
					corner = starts[i];
				}
				result[i] = corner;
			}
			for (int i = 0; i < count; i++)
			{
				points[i] = result[i];
			}
		}

		/// <summary>
		/// Moves every edge by <paramref name="offset"/>.
		/// </summary>
		public static void Extend(IList<Vector3> points, Vector3 normal, double offset)
		{
			Extend(points, normal, new[] { offset });
		}

		/// <summary>
		/// Adds to <paramref name="segmentCuts"/> the parts of the segment from
		/// <paramref name="point1"/> to <paramref name="point2"/> that lie in the polygon (given by
		/// its intersectable and that of its outline); <paramref name="cuts"/> is a buffer.
		/// </summary>
		public static void SegmentIntersectionCuts(Vector3 point1, Vector3 point2, IIntersectable<Vector3> polygon, Polyline.PolylineIntersectable outline, List<PointIntersection<Vector3>> cuts, double tolerance, List<PointTuple<Vector3>> segmentCuts)
		{
			Vector3 direction = point2 - point1;
			double lengthSquared = direction.NormSquared;
			if (lengthSquared == 0)
			{
				return;
			}
			cuts.Clear();
			outline.IntersectionPoints(cuts, point1, direction, LineTypes.Segment, tolerance);
			var parameters = new List<double> { 0.0, 1.0 };
			parameters.AddRange(cuts.Select(c => (c.Point - point1).DotProduct(direction) / lengthSquared));
			parameters.Sort();
			double minimum = tolerance / System.Math.Sqrt(lengthSquared);
			for (int i = 1; i < parameters.Count; i++)
			{
				double t0 = parameters[i - 1];
				double t1 = parameters[i];
				if (t1 - t0 <= minimum)
				{
					continue;
				}
				Vector3 middle = point1 + direction * ((t0 + t1) / 2);
				if (polygon.SurfaceContains(middle, tolerance))
				{
					segmentCuts.Add(new PointTuple<Vector3>(point1 + direction * t0, point1 + direction * t1));
				}
			}
		}

		/// <summary>
		/// Adds to <paramref name="constraints"/> the segments where the two planar polygons meet:
		/// the points where the edges of each cross the other are ordered along the line of the
		/// two planes, and the pieces between them lying in both polygons are kept. With
		/// <paramref name="strict"/> pieces lying on the outline of either polygon are left out.
		/// <paramref name="intersections"/> and <paramref name="cutIntersections"/> are buffers.
		/// </summary>
		public static void IntersectionCuts(IIntersectable<Vector3> polygon1, IIntersectable<Vector3> polygon2, PointTuple<Vector3>[] segments1, PointTuple<Vector3>[] segments2, Vector3 normal1, Vector3 normal2, double tolerance, bool strict, IEqualityComparer<Vector3> comparer, List<PointIntersection<Vector3>> intersections, List<Vector3> cutIntersections, List<PointTuple<Vector3>> constraints)
		{
			Vector3 lineDirection = normal1.CrossProduct(normal2);
			if (lineDirection.Norm < 1e-9)
			{
				return;
			}
			cutIntersections.Clear();
			void Collect(PointTuple<Vector3>[] segments, IIntersectable<Vector3> other)
			{
				foreach (PointTuple<Vector3> segment in segments)
				{
					intersections.Clear();
					other.IntersectionPoints(intersections, segment.Point1, segment.Direction, LineTypes.Segment, tolerance);
					foreach (PointIntersection<Vector3> intersection in intersections)
					{
						if (!cutIntersections.Any(p => comparer.Equals(p, intersection.Point)))
						{
							cutIntersections.Add(intersection.Point);
						}
					}
				}
			}
			Collect(segments1, polygon2);
			Collect(segments2, polygon1);
			if (cutIntersections.Count < 2)
			{
				return;
			}
			Vector3 origin = cutIntersections[0];
			var ordered = cutIntersections.OrderBy(p => (p - origin).DotProduct(lineDirection)).ToList();
			for (int i = 1; i < ordered.Count; i++)
			{
				Vector3 a = ordered[i - 1];
				Vector3 b = ordered[i];
				if (a.Distance(b) <= tolerance)
				{
					continue;
				}
				Vector3 middle = (a + b) / 2;
				if (!polygon1.SurfaceContains(middle, tolerance) || !polygon2.SurfaceContains(middle, tolerance))
				{
					continue;
				}
				if (strict && (polygon1.CurveContains(middle, tolerance) || polygon2.CurveContains(middle, tolerance)))
				{
					continue;
				}
				constraints.Add(new PointTuple<Vector3>(a, b));
			}
		}

		#endregion

		public new class Activator : PolylineActivator
		{
			public override object CreateObject(IDeserializationData data)
			{
				return new Polygon(ReadPoints(data)) { _mode = data.GetPropertyValue(nameof(Mode), GeometryWithBorderModes.Solid) };
			}
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_mode, nameof(Mode));
		}
	}

	/// <summary>
	/// An open polyline.
	/// </summary>
	public class Polyline : PolylineBase<Vector3>, ICurve<Vector3>, IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>
	{
		public Polyline()
			: base(new NotifyChangeList<Vector3>(false))
		{
		}

		public Polyline(INotifyChangedList<Vector3> points)
			: base(points)
		{
		}

		public Polyline(IEnumerable<Vector3> points)
			: base(points)
		{
		}

		protected override bool IsClosed => false;

		public override string Name => nameof(Polyline);

		public void Mesh(IMesh<Vector3> mesh, ICurveMeshParameters<Vector3> parameters)
		{
			if (Points.Count > 1)
			{
				mesh.AddCurvePart(Points, false, parameters?.RequiredCurveChannels);
			}
		}

		public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			Mesh(mesh, (ICurveMeshParameters<Vector3>)parameters);
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			Vector3[] points = Points.ToArray();
			transformation?.TransformPoints(points);
			return new PolylineIntersectable(points, false);
		}

		/// <summary>
		/// The segments of a polyline prepared for queries: a line meets it where it passes closer
		/// than the tolerance.
		/// </summary>
		public class PolylineIntersectable : IIntersectable<Vector3>
		{
			readonly Vector3[] _points;
			readonly bool _closed;

			public PolylineIntersectable(IList<Vector3> points, bool closed)
			{
				_points = points.ToArray();
				_closed = closed;
			}

			IEnumerable<(Vector3, Vector3)> Segments()
			{
				for (int i = 1; i < _points.Length; i++)
				{
					yield return (_points[i - 1], _points[i]);
				}
				if (_closed && _points.Length > 2)
				{
					yield return (_points[_points.Length - 1], _points[0]);
				}
			}

			public void IntersectionPoints(List<PointIntersection<Vector3>> buffer, Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
			{
				foreach (var (a, b) in Segments())
				{
					Vector3 point = Vector3.NaN;
					if (Line.LinesIntersectionPoint(lineStart, lineDirection, lineType, a, b - a, LineTypes.Segment, tolerance, ref point))
					{
						buffer.Add(new PointIntersection<Vector3>(point, Vector3.NaN));
					}
				}
			}

			public bool Intersects(Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
			{
				var buffer = new List<PointIntersection<Vector3>>();
				IntersectionPoints(buffer, lineStart, lineDirection, lineType, tolerance);
				return buffer.Count > 0;
			}

			public bool Intersects(Vector3 point, double tolerance = 1e-6) => CurveContains(point, tolerance);

			public bool CurveContains(Vector3 point, double tolerance)
			{
				return Segments().Any(s => Line.SegmentDistance(s.Item1, s.Item2, point) <= tolerance);
			}

			public bool SurfaceContains(Vector3 point, double tolerance) => false;

			public bool SolidContains(Vector3 point, double tolerance) => false;
		}

		public new class Activator : PolylineActivator
		{
			public override object CreateObject(IDeserializationData data) => new Polyline(ReadPoints(data));
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
	/// <summary>
	/// The base of polylines and polygons: a list of points (a polygon joins the last to the
	/// first). Changes of the list invalidate the cached values and tell that the mesh changed.
	/// </summary>
	public abstract class PolylineBase<V> : Geometry<V>, IGeometryWithBorderCorners<V>
	{
		private protected static readonly VectorSpace<V> S = VectorSpace<V>.Instance;

		public static readonly IProperty PointsProperty = PropertyHelper.PropertyOf<PolylineBase<V>>(nameof(Points));

		INotifyChangedList<V> _points;

		protected PolylineBase(INotifyChangedList<V> points)
		{
			_points = points ?? new NotifyChangeList<V>(false);
			RegisterSubChange(true, _points, nameof(Points));
		}

		protected PolylineBase(IEnumerable<V> points)
			: this(new NotifyChangeList<V>(points ?? Enumerable.Empty<V>(), false))
		{
		}

		public INotifyChangedList<V> Points
		{
			get => _points;
			set
			{
				if (SetValue(nameof(Points), value != _points, value ?? new NotifyChangeList<V>(false), ref _points, true))
				{
					OnMeshChanged();
				}
			}
		}

		/// <summary>
		/// True for a polygon: the last point joins the first.
		/// </summary>
		protected abstract bool IsClosed { get; }

		public override int Dimension => S.Dimension;

		public override bool IsTransformable => true;

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { PointsProperty });

		/// <summary>
		/// The segments between the successive points (and the closing one of a polygon).
		/// </summary>
		public PointTuple<V>[] TupleSegments => CreateTupleSegments(_points.ToArray(), IsClosed).ToArray();

		/// <summary>
		/// The points in the order of the segments, a polygon's first point repeated at the end.
		/// </summary>
		public V[] SegmentPoints
		{
			get
			{
				if (!IsClosed || _points.Count == 0)
				{
					return _points.ToArray();
				}
				return _points.Concat(new[] { _points[0] }).ToArray();
			}
		}

		public V[] BorderCorners => _points.ToArray();

		/// <summary>
		/// The sum of the lengths of the segments.
		/// </summary>
		public double Length => TupleSegments.Sum(s => S.Distance(s.Point1, s.Point2));

		/// <summary>
		/// The segments between the successive points; with <paramref name="closed"/> also the
		/// one from the last back to the first.
		/// </summary>
		public static IEnumerable<PointTuple<V>> CreateTupleSegments(V[] points, bool closed)
		{
			for (int i = 1; i < points.Length; i++)
			{
				yield return new PointTuple<V>(points[i - 1], points[i]);
			}
			if (closed && points.Length > 2)
			{
				yield return new PointTuple<V>(points[points.Length - 1], points[0]);
			}
		}

		/// <summary>
		/// Reverses the order of the points.
		/// </summary>
		public void Flip()
		{
			V[] reversed = Enumerable.Reverse(_points).ToArray();
			using (_points.SuppressChangeNotifications())
			{
				for (int i = 0; i < reversed.Length; i++)
				{
					_points[i] = reversed[i];
				}
			}
			InvalidateCachedValues();
			OnMeshChanged();
		}

		public override void GrowBoundingBox(ref V minCorner, ref V maxCorner, ITransformation<V, double> transformation)
		{
			foreach (V point in _points)
			{
				V p = transformation == null ? point : transformation.TransformPoint(point);
				minCorner = S.Min(minCorner, p);
				maxCorner = S.Max(maxCorner, p);
			}
		}

		public override void AddSnapData(SnapData<V> snapData)
		{
			snapData.Corners.AddRange(_points);
			snapData.Edges.AddRange(TupleSegments);
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			if (!(other is PolylineBase<V> polyline) || polyline.GetType() != GetType() || polyline._points.Count != _points.Count)
			{
				return false;
			}
			for (int i = 0; i < _points.Count; i++)
			{
				if (S.Distance(polyline._points[i], _points[i]) > tolerances.DistanceTolerance)
				{
					return false;
				}
			}
			return true;
		}

		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			foreach (V point in _points)
			{
				for (int i = 0; i < S.Dimension; i++)
				{
					hash.ValueHashCodes.AddRange(BitConverter.GetBytes(S.Get(point, i)));
				}
			}
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddReferenceType(_points, nameof(Points));
		}

		protected override void DoTransform(ITransformation<V, double> transformation)
		{
			using (_points.SuppressChangeNotifications())
			{
				transformation.TransformPoints(_points);
			}
		}

		protected override void OnSubChanged(object sender, EventArgs e, object data)
		{
			base.OnSubChanged(sender, e, data);
			if (sender == _points)
			{
				InvalidateCachedValues();
				OnMeshChanged();
			}
		}

		protected override object DoClone(object context)
		{
			var clone = (PolylineBase<V>)base.DoClone(context);
			clone._points = new NotifyChangeList<V>(_points, false);
			clone.RegisterSubChange(true, clone._points, nameof(Points));
			return clone;
		}

		/// <summary>
		/// Reads the points of a polyline or polygon.
		/// </summary>
		public abstract class PolylineActivator : Activator
		{
			public override bool CanFillProperties => false;

			public override void FillProperties(IDeserializationData data, object item)
			{
			}

			protected static INotifyChangedList<V> ReadPoints(IDeserializationData data)
			{
				object points = data.GetPropertyValue(nameof(Points));
				return points as INotifyChangedList<V> ?? new NotifyChangeList<V>(points as IEnumerable<V> ?? Enumerable.Empty<V>(), false);
			}
		}
	}

	/// <summary>
	/// Helpers of polylines in the plane.
	/// </summary>
	public static class PolylineBase
	{
		/// <summary>
		/// Adds to <paramref name="buffer"/> the points where the ray from
		/// <paramref name="lineStart"/> along <paramref name="lineDirection"/> crosses the segments of
		/// the polyline (closed: also the last segment back to the first point).
		/// </summary>
		public static void IntersectionPoints(IList<Vector2> points, bool closed, List<Vector2> buffer, Vector2 lineStart, Vector2 lineDirection)
		{
			int count = closed ? points.Count : points.Count - 1;
			for (int i = 0; i < count; i++)
			{
				Vector2 a = points[i];
				Vector2 b = points[(i + 1) % points.Count];
				Vector2 ab = b - a;
				double denominator = lineDirection.CrossProduct(ab);
				if (System.Math.Abs(denominator) < 1e-300)
				{
					continue;
				}
				Vector2 w = a - lineStart;
				double t = w.CrossProduct(ab) / denominator;
				double s = w.CrossProduct(lineDirection) / denominator;
				if (t >= 0 && s >= 0 && s <= 1)
				{
					buffer.Add(lineStart + lineDirection * t);
				}
			}
		}
	}
}

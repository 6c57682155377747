/*
 * Handles plane geometry by lifting it into the three-dimensional code at X3 = 0 and projecting
 * results back through X12. Intersection, colinear-edge removal and polygon cutting all work this
 * way. A Polygon is meshed as a surface part when the target mesh is itself a surface, otherwise
 * as a closed curve. A PolygonMesh is meshed one child at a time through CreateGeometry.
 * IntersectPolygonPolygon copies both meshes into three-dimensional meshes after applying their
 * transformations, cuts them there, and then rebuilds the first mesh from its cut copy with
 * AddMeshOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D2
{
	/// <summary>
	/// A polygon in the plane, its corners counterclockwise.
	/// </summary>
	public class Polygon : PolylineBase<Vector2>, ISurface<Vector2>
	{
		public Polygon(IEnumerable<Vector2> points)
			: base(points)
		{
		}

		public Polygon(INotifyChangedList<Vector2> points)
			: base(points)
		{
		}

		protected override bool IsClosed => true;

		public override string Name => nameof(Polygon);

		/// <summary>
		/// At least three corners are needed to enclose an area; Mesh adds nothing to the target
		/// mesh for fewer.
		/// </summary>
		public bool IsValidSurface => Points.Count > 2;

		internal Vector3[] Points3 => Points.Select(p => new Vector3(p, 0)).ToArray();

		public void Mesh(IMesh<Vector2> mesh, ISurfaceMeshParameters<Vector2> parameters)
		{
			if (!IsValidSurface)
			{
				return;
			}
			// A target mesh that is a surface receives the corners as a filled part; any other
			// mesh receives them as a closed outline.
			if (mesh is ISurface<Vector2>)
			{
				mesh.AddSurfacePart(Points, null, null, parameters?.RequiredSurfaceChannels);
			}
			else
			{
				mesh.AddCurvePart(Points, true, parameters?.RequiredCurveChannels);
			}
		}

		public override IIntersectable<Vector2> CreateIntersectable(ITransformation<Vector2, double> transformation = null)
		{
			// ToArray makes a new array, so transforming it leaves the polygon's own points
			// unchanged.
			Vector2[] points = Points.ToArray();
			transformation?.TransformPoints(points);
			return new Intersectable(new PolygonsIntersectable(new[] { points.Select(p => new Vector3(p, 0)).ToArray() }, null, false));
		}

		/// <summary>
		/// A three-dimensional intersectable in the plane X3 = 0 used in two dimensions.
		/// </summary>
		public class Intersectable : IIntersectable<Vector2>
		{
			readonly IIntersectable<Vector3> _inner;

			public Intersectable(IIntersectable<Vector3> inner)
			{
				_inner = inner;
			}

			static Vector3 P(Vector2 p) => new Vector3(p, 0);

			public void IntersectionPoints(List<PointIntersection<Vector2>> buffer, Vector2 lineStart, Vector2 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
			{
				var hits = new List<PointIntersection<Vector3>>();
				_inner.IntersectionPoints(hits, P(lineStart), P(lineDirection), lineType, tolerance);
				// Each hit's point and normal are projected back with X12, which drops the X3
				// component.
				buffer.AddRange(hits.Select(h => new PointIntersection<Vector2>(h.Point.X12, h.Normal.X12)));
			}

			public bool Intersects(Vector2 lineStart, Vector2 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6) => _inner.Intersects(P(lineStart), P(lineDirection), lineType, tolerance);

			public bool Intersects(Vector2 point, double tolerance = 1e-6) => _inner.Intersects(P(point), tolerance);

			public bool CurveContains(Vector2 point, double tolerance) => _inner.CurveContains(P(point), tolerance);

			public bool SurfaceContains(Vector2 point, double tolerance) => _inner.SurfaceContains(P(point), tolerance);

			public bool SolidContains(Vector2 point, double tolerance) => _inner.SolidContains(P(point), tolerance);
		}

		public new class Activator : PolylineActivator
		{
			public override object CreateObject(IDeserializationData data) => new Polygon(ReadPoints(data));
		}
	}

	/// <summary>
	/// A mesh of polygons in the plane.
	/// </summary>
	public class PolygonMesh : Mesh<Polygon, IndexPolygon, Vector2>, ISurface<Vector2>
	{
		public PolygonMesh(IList<Vector2> points, IList<IndexPolygon> polygons)
			: base(points, polygons)
		{
		}

		public override string Name => nameof(PolygonMesh);

		public bool IsValidSurface => ChildrenCount > 0;

		protected internal override IndexPolygon CreateChild(IList<int> indexes) => new IndexPolygon(indexes);

		public override Polygon CreateGeometry(int index)
		{
			var points = new List<Vector2>();
			ChildrenIndexes[index].GetValues(Points, points);
			Transformation?.TransformPoints(points);
			return new Polygon(points);
		}

		public override void AddSurfacePart(IList<Vector2> points, IList<Vector2> normals, IList<Vector2> textureCoordinates, ChannelSetDeclaration<Vector2> channels)
		{
			EnsureChannels(channels);
			var indexes = points.Select(p => AddPoint(p)).ToArray();
			// When the mesh carries texture coordinates, the value at each new point's index is
			// the matching given coordinate, or the point itself when the list is null or too
			// short. For example, four points with two coordinates: points 2 and 3 take their own
			// positions.
			List<Vector2> textures = PointsChannel<Vector2>(CommonChannelsD2.TextureCoordinate.Name)?.Data;
			if (textures != null)
			{
				for (int k = 0; k < indexes.Length; k++)
				{
					textures[indexes[k]] = textureCoordinates != null && k < textureCoordinates.Count ? textureCoordinates[k] : points[k];
				}
			}
			AddChild(new IndexPolygon(indexes));
			InvalidateCachedValues();
		}

		public override void AddCurvePart(IList<Vector2> points, bool closed, ChannelSetDeclaration<Vector2> channels)
		{
		}

		/// <summary>
		/// Adds the points (projected to the plane) and the polygons of <paramref name="mesh"/>.
		/// </summary>
		internal void AddMeshOf(D3.PolygonMesh mesh)
		{
			// The current point count is added to every source index so the copied polygons refer
			// to the newly appended points. For example, with 5 existing points, source index 2
			// becomes 7.
			int offset = Points.Count;
			foreach (Vector3 p in mesh.Points)
			{
				AddPoint(p.X12);
			}
			foreach (IndexPolygon polygon in mesh.ChildrenIndexes)
			{
				AddChild(new IndexPolygon(polygon.Data.Select(i => i + offset)));
			}
			InvalidateCachedValues();
		}

		protected override bool IsValidPart(IndexPolygon part, Tolerances tolerances)
		{
			// Fewer than three distinct indexes cannot bound an area, whatever the positions.
			if (part.Data.Distinct().Count() < 3)
			{
				return false;
			}
			var points = part.GetValues(Points).ToList();
			// The shoelace sum: the cross products of consecutive corners, wrapping last to first,
			// add up to twice the signed area, and Abs makes orientation irrelevant. For example,
			// the unit square (0,0),(1,0),(1,1),(0,1) gives 0+1+1+0 = 2, an area of 1.
			double area = 0;
			for (int i = 0; i < points.Count; i++)
			{
				area += points[i].CrossProduct(points[(i + 1) % points.Count]);
			}
			return System.Math.Abs(area / 2) > tolerances.AreaTolerance;
		}

		public void Flip()
		{
			for (int c = 0; c < ChildrenCount; c++)
			{
				// Reversing each index list turns counterclockwise corners clockwise and back;
				// caches are dropped before listeners are told.
				ReplaceChild(c, Indexes(ChildrenIndexes[c]).Reverse().ToArray());
			}
			InvalidateCachedValues();
			OnMeshChanged();
		}

		/// <summary>
		/// Removes from the polygons the corners lying on the line of their neighbours (only
		/// corners no other polygon uses).
		/// </summary>
		public void RemoveColinearEdges()
		{
			// The positions are lifted into a fresh list of Vector3 at X3 = 0, while the index
			// lists are passed as they stand; cached values are dropped afterwards.
			D3.PolygonMesh.RemoveColinearEdges(Points.Select(p => new Vector3(p, 0)).ToList(), ChildrenIndexes, true);
			InvalidateCachedValues();
		}

		public void Mesh(IMesh<Vector2> mesh, ISurfaceMeshParameters<Vector2> parameters)
		{
			for (int c = 0; c < ChildrenCount; c++)
			{
				CreateGeometry(c).Mesh(mesh, parameters);
			}
		}

		public override IIntersectable<Vector2> CreateIntersectable(ITransformation<Vector2, double> transformation = null)
		{
			ITransformation<Vector2, double> total = Total(transformation);
			// Each polygon's points are copied and then transformed by the result of Total, or
			// left as they are when it is null.
			var polygons = ChildrenIndexes.Select(p =>
			{
				Vector2[] points = p.GetValues(Points).ToArray();
				total?.TransformPoints(points);
				return (IList<Vector3>)points.Select(q => new Vector3(q, 0)).ToArray();
			});
			return new Polygon.Intersectable(new PolygonsIntersectable(polygons, null, false));
		}

		public class Activator : MeshActivator
		{
			/// <summary>
			/// Creates an empty mesh with no points or polygons.
			/// </summary>
			public override object CreateObject(IDeserializationData data) => new PolygonMesh(new List<Vector2>(), new List<IndexPolygon>());
		}
	}

	/// <summary>
	/// A point in the plane.
	/// </summary>
	public class Point : Geometry<Vector2>
	{
		Vector2 _position;

		public Point(Vector2 position)
		{
			_position = position;
		}

		public Vector2 Position
		{
			get => _position;
			// Stores through SetValue, which receives the field by reference.
			set => SetValue(nameof(Position), value, ref _position);
		}

		public override int Dimension => 2;

		public override string Name => nameof(Point);

		public override bool IsTransformable => true;

		public override void GrowBoundingBox(ref Vector2 minCorner, ref Vector2 maxCorner, ITransformation<Vector2, double> transformation)
		{
			// Grows the box one component at a time. For example, min (0,0), max (1,1) and point
			// (2,-1) give min (0,-1) and max (2,1).
			Vector2 p = transformation == null ? _position : transformation.TransformPoint(_position);
			minCorner = new Vector2(System.Math.Min(minCorner.X1, p.X1), System.Math.Min(minCorner.X2, p.X2));
			maxCorner = new Vector2(System.Math.Max(maxCorner.X1, p.X1), System.Math.Max(maxCorner.X2, p.X2));
		}

		public override void AddSnapData(SnapData<Vector2> snapData) => snapData.Corners.Add(_position);

		public override IIntersectable<Vector2> CreateIntersectable(ITransformation<Vector2, double> transformation = null)
		{
			Vector2 p = transformation == null ? _position : transformation.TransformPoint(_position);
			return new Polygon.Intersectable(new PointIntersectable(new Vector3(p, 0)));
		}

		/// <summary>
		/// Two points are equal when both are Point instances whose positions lie within the
		/// distance tolerance.
		/// </summary>
		public override bool Equals(IGeometry other, Tolerances tolerances) => other is Point point && point._position.VectorEqual(_position, tolerances.DistanceTolerance);

		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			// The hash takes the bytes of the two doubles in order, X1 then X2.
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_position.X1));
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_position.X2));
		}

		public override void Serialize(ISerializationData data) => data.AddValueType(_position, nameof(Position));

		protected override void DoTransform(ITransformation<Vector2, double> transformation) => _position = transformation.TransformPoint(_position);
	}

	/// <summary>
	/// The helpers of the plane geometry.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The geometry meshed into polygons (its transformation applied).
		/// </summary>
		public static PolygonMesh ToPolygons(this IMeshable<ISurfaceMeshParameters<Vector2>, Vector2> geometry, ISurfaceMeshParameters<Vector2> parameters)
		{
			var mesh = new PolygonMesh(new List<Vector2>(), new List<IndexPolygon>());
			// Channels are ensured before meshing so that every added part finds them present.
			mesh.EnsureChannels(parameters?.RequiredSurfaceChannels);
			geometry.Mesh(mesh, parameters);
			return mesh;
		}

		/// <summary>
		/// Cuts the polygons of <paramref name="first"/> along the outlines of the polygons of
		/// <paramref name="second"/> where they overlap; true when they do.
		/// </summary>
		public static bool IntersectPolygonPolygon(PolygonMesh first, PolygonMesh second, MeshIntersectionContext<Vector2> context, double tolerance)
		{
			context?.Clear();
			// Transformations are applied first so the three-dimensional copies hold the final
			// positions.
			first.ApplyTransformation(false);
			second.ApplyTransformation(false);
			// New IndexPolygon objects are made from each child's indexes, and points gain X3 = 0,
			// so the cut works on copies.
			var a = new D3.PolygonMesh(first.Points.Select(p => new Vector3(p, 0)).ToList(), first.ChildrenIndexes.Select(c => new IndexPolygon(c.Data)).ToList());
			var b = new D3.PolygonMesh(second.Points.Select(p => new Vector3(p, 0)).ToList(), second.ChildrenIndexes.Select(c => new IndexPolygon(c.Data)).ToList());
			bool met = D3.Helper.IntersectPolygonPolygon(a, b, tolerance, false, null, true);
			if (!met)
			{
				return false;
			}
			// Only when the meshes met is the first mesh emptied and refilled from its cut copy;
			// otherwise it keeps its polygons.
			first.Clear();
			first.AddMeshOf(a);
			return true;
		}
	}
}

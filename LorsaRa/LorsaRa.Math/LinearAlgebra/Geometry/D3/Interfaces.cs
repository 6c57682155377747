using System;
using System.Collections.Generic;
using LorsaRa.Math.Geometry;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// A geometry of any dimension.
	/// </summary>
	public interface IGeometry : ICloneable, IEquatable<IGeometry>
	{
		/// <summary>
		/// False for a geometry that keeps its place when transformed.
		/// </summary>
		bool IsTransformable { get; }

		/// <summary>
		/// The dimension of the space of the geometry.
		/// </summary>
		int Dimension { get; }

		string Name { get; }

		/// <summary>
		/// True when <paramref name="other"/> is the same geometry within <paramref name="tolerances"/>.
		/// </summary>
		bool Equals(IGeometry other, Tolerances tolerances);

		/// <summary>
		/// Adds the bytes of the values the geometry is made of.
		/// </summary>
		void FillGeometryHashCode(GeometryValueHash hash);

		/// <summary>
		/// Drops the values computed from the geometry.
		/// </summary>
		void InvalidateCachedValues();
	}

	/// <summary>
	/// A geometry lying in one plane.
	/// </summary>
	public interface IPlanarGeometry : IGeometry<Vector3>
	{
		/// <summary>
		/// The unit normal of the plane, after the transformation of the geometry; NaN for a
		/// degenerate geometry.
		/// </summary>
		Vector3 PlaneNormal { get; }

		/// <summary>
		/// D of the plane <c>PlaneNormal · p + D = 0</c>.
		/// </summary>
		double PlaneD { get; }

		Plane Plane { get; }
	}

	/// <summary>
	/// A planar surface that can be the base of an extruded geometry.
	/// </summary>
	public interface IExtrudable : IPlanarGeometry, ISurface<Vector3>, IArea
	{
		/// <summary>
		/// The middle of the surface (transformed).
		/// </summary>
		Vector3 Middle { get; }
	}

	/// <summary>
	/// A closed volume.
	/// </summary>
	public interface ISolid : IGeometry<Vector3>, IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>
	{
		bool IsValidSolid { get; }
	}

	/// <summary>
	/// A solid bounded by surfaces.
	/// </summary>
	public interface IGeometryWithSurfaceBorder
	{
		IEnumerable<ISurface<Vector3>> Border { get; }
	}

	/// <summary>
	/// Where the origin of a rectangle-like shape lies.
	/// </summary>
	public enum OriginLocation
	{
		/// <summary>The middle of the bounding rectangle.</summary>
		Center,
		/// <summary>The centroid of the area.</summary>
		CenterMetric,
		/// <summary>The corner of the smallest X1 and X2.</summary>
		BottomLeft,
		/// <summary>The middle of the side of the smallest X2.</summary>
		BottomCenter,
	}

	/// <summary>
	/// Where the origin of a cuboid lies.
	/// </summary>
	public enum OriginLocation3D
	{
		/// <summary>The middle.</summary>
		Center,
		/// <summary>The middle, as <see cref="Center"/>.</summary>
		CuboidCentre,
		/// <summary>The middle of the bottom face (the smallest X2).</summary>
		Bottom,
		/// <summary>The middle of the bottom face, as <see cref="Bottom"/>.</summary>
		BottomCenter,
		/// <summary>The middle of the bottom face, as <see cref="Bottom"/>.</summary>
		OnBottomCenter,
		/// <summary>The corner of the smallest coordinates.</summary>
		Corner,
		/// <summary>The corner of the smallest coordinates, as <see cref="Corner"/>.</summary>
		Coner,
	}

	/// <summary>
	/// The section of a geometry by a plane: the segments where its surfaces meet the plane.
	/// </summary>
	public class PlaneIntersection
	{
		public List<PointTuple<Vector3>> Segments { get; } = new List<PointTuple<Vector3>>();
	}
}

using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Modelling.WorkingPlane
{
	/// <summary>
	/// The geometry the cursor moves on when it is over no node (a plane, a line), with the points
	/// it snaps to laid out <see cref="SnapPointsStep"/> apart.
	/// </summary>
	public interface IWorkingPlaneGeometry<V> : IGeometry<V>, IHaveAvailableProperties
	{
		/// <summary>
		/// The distance between the snap points.
		/// </summary>
		double SnapPointsStep { get; set; }

		/// <summary>
		/// The normal of the plane; the direction of a line.
		/// </summary>
		V Normal { get; }

		/// <summary>
		/// The point of the geometry the ray from <paramref name="rayStart"/> along
		/// <paramref name="rayDirection"/> hits or passes nearest; false when there is none.
		/// </summary>
		bool Intersection(V rayStart, V rayDirection, out V point);

		/// <summary>
		/// The snap point nearest to <paramref name="point"/>, a point of the geometry.
		/// </summary>
		V SnapPoint(V point);
	}
}

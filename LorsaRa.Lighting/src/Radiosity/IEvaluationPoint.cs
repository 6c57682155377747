/*
 * Defines a point in the scene that stores radiosity results: illumination split into direct and
 * reflected parts, each held in a clean form and a plain form, plus direct and reflected daylight
 * ratios. The Update methods fill these values from a Radiosity instance and an intersections
 * context passed by the caller. In the two implementations shown, each update writes its clean
 * value first and may then derive the plain value from it. The daylight and compound methods take
 * the outer illumination as one scalar.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
	public interface IEvaluationPoint
	{
		ISceneNode<Vector3> Node { get; }
		Vector3F Position { get; set; }
		Vector3F DirectIllumination { get; set; }
		Vector3F ReflectedIllumination { get; set; }
		Vector3F CleanDirectIllumination { get; set; }
		Vector3F CleanReflectedIllumination { get; set; }
		Vector3F DirectDaylightRatio { get; set; }
		Vector3F ReflectedDaylightRatio { get; set; }
		Vector3F DaylightRatio { get; }
		Vector3F Illumination { get; }
		Vector3F CleanIllumination { get; }

		Vector3F DirectDaylight(float outerIllumination);
		Vector3F ReflectedDaylight(float outerIllumination);
		Vector3F Daylight(float outerIllumination);

		Vector3F CompoundIllumination(float outerIllumination);
		Vector3F CleanCompoundIllumination(float outerIllumination);

		void UpdateDirectIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersecionsBuffer);
		void UpdateReflectedIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersecionsBuffer);
		void UpdateDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer);
		void UpdateReflectedDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer);
		void UpdateTransmitDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer);
	}

	/// <summary>
	/// Adds a normal vector, for points that measure light arriving on a plane.
	/// </summary>
	public interface IPlanarEvaluationPoint : IEvaluationPoint
	{
		Vector3F Normal { get; }
	}
}

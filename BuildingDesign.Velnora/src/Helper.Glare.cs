using System;
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;

namespace BuildingDesign.Velnora;

public static partial class Helper
{
	/// <summary>
	/// The glare results of <paramref name="group"/> as arrows: from each enabled point one arrow
	/// along each view direction rated, the longer the higher the rating (30% of the length at
	/// zero, all of it at the group's maximum). <paramref name="greater"/> keeps the directions
	/// rated above the desired value, <paramref name="less"/> those up to it. Null when the group
	/// has no results.
	/// </summary>
	public static IGeometry<Vector3> CreateGlareResultsGeometry(IEvaluatedPointsGroup group, bool greater, bool less, int numberOfDecimalPlaces)
	{
		var curveMeshParameters = new CurveMeshParameters<Vector3>(new UniformParametricCurveMesher(1.0), new ChannelSetDeclaration<Vector3>(new IChannelDeclaration<Vector3>[] { CommonChannels<Vector3>.Position }));
		PolylineMesh mesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(curveMeshParameters);
		double maxValue = group.ObservedValue.GetMaxValue(group);
		double desiredValue = group.ObservedValue.GetDesiredValue(group);
		if (maxValue == 0)
			return null;
		// On a grid an arrow is at most a quarter of the smaller step, so arrows of neighbouring
		// points stay apart.
		double units = 1.0;
		if (group is GridEvaluatedPointsGroupInRoom grid)
			units = Math.Min(grid.DepthStep, grid.WidthStep) / 4.0;

		foreach (EvaluatedPoint point in group.EvaluatedPoints)
		{
			if (!point.IsEnabled)
				continue;
			Vector3 source = Vector3.Zero;
			point.Transformation?.TransformPoint(ref source);
			if (!(((DynamicProperties)point).GetValue(group.ObservedValue.Property, true) is GlareRatingValue rating))
				return null;
			mesh.Points.Add(source);
			int start = mesh.Points.Count - 1;
			foreach (KeyValuePair<Vector2, double> value in rating.Values)
			{
				if ((greater && value.Value <= desiredValue) || (less && value.Value > desiredValue))
					continue;
				// X1 of the direction is its horizontal angle, X2 its vertical one.
				var direction = new Vector3(Math.Cos(value.Key.X1), Math.Tan(value.Key.X2), -Math.Sin(value.Key.X1));
				direction.Normalize();
				mesh.Points.Add(source + direction * (units * (0.3 + 0.7 * value.Value / maxValue)));
				mesh.Add(false, start, mesh.Points.Count - 1);
			}
		}
		return mesh;
	}
}

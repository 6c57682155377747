using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using ComputationsHelper = BuildingDesign.Computations.Helper;

namespace BuildingDesign.Velnora;

public static partial class Helper
{
	/// <summary>
	/// The light calculation of <paramref name="node"/> (a room or an area) that holds artificial
	/// light, of the first computation mode that has one; null when none does.
	/// </summary>
	public static Radiosity ArtificialLightingCalculation(ISceneNode<Vector3> node)
	{
		var dp = node.DP;
		foreach (DynamicProperty key in dp.Properties)
		{
			if (key.DefaultContextProperty == ComputationsHelper.LightCalculationProperty &&
				dp[key] is Radiosity radiosity &&
				(radiosity.ComputationType & Radiosity.ComputationTypeEnum.Artificial) != 0)
			{
				return radiosity;
			}
		}
		return null;
	}
}

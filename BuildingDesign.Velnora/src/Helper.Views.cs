using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using BuildingDesign.EvaluatedPoints;

namespace BuildingDesign.Velnora;

/// <summary>
/// What the viewers of the evaluated points and of the luminaires show.
/// </summary>
public static partial class Helper
{
	/// <summary>
	/// The material of the luminous intensity characteristics drawn at the luminaires: a
	/// half-transparent yellow surface with a darker wire.
	/// </summary>
	public static readonly SurfaceMaterial<Vector3> DefaultCharacteristicMaterial
		= Project.Helper.CreateSurfaceMaterial(new ColorSRGB(255, 230, 0), new ColorSRGB(200, 140, 0), 1.0, 0.5, 1.0, true);

	public static bool ViewLessUGRArrows(this EvaluatedPointValueMaterial material) => material.DP.Value(ViewLessUGRArrowsProperty);

	public static bool ViewGreaterUGRArrows(this EvaluatedPointValueMaterial material) => material.DP.Value(ViewGreaterUGRArrowsProperty);

	public static bool ViewEvaluationPointCameraNormal(this EvaluatedPointValueMaterial material) => material.DP.Value(ViewEvaluationPointCameraNormalProperty);

	/// <summary>
	/// The ingress protection codes of IEC 60529 offered for luminaires, IP00 to IP69.
	/// </summary>
	public static List<string> CreateIPCodeList()
	{
		var codes = new List<string>();
		for (int solids = 0; solids <= 6; solids++)
		{
			for (int liquids = 0; liquids <= 9; liquids++)
			{
				codes.Add($"IP{solids}{liquids}");
			}
		}
		return codes;
	}
}

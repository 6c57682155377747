/*
 * Extension methods that install node and geometry viewers on a 2D scene view mode. Only
 * SetGeometryViewers does anything, and SetIsoLinesViewers and SetIlluminationViewers leave the
 * view mode unchanged.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D2;
using LorsaRa.Modelling.Scene;

namespace BuildingDesign.Project
{
	public static class ViewerSets
	{
		public static void SetIsoLinesViewers(this ISceneViewMode<Vector2> viewMode2D)
		{
		}

		public static void SetIlluminationViewers(this ISceneViewMode<Vector2> viewMode2D)
		{
		}

		public static void SetGeometryViewers(this ISceneViewMode<Vector2> viewMode2D)
		{
			var shaderPath = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\Color_NoLighting");
			var shaderPath2 = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\ColorSimpleLine2D");

			// Installs two node viewers, for geometry and for Calibri text meshes, together with
			// four geometry viewers. The two color viewers and the filled text viewer share the
			// no-lighting shader, and only the dashed thin-wire viewer uses the 2D line shader.
			viewMode2D.SetViewers(new ISceneNodeViewer<Vector2>[]
				{
					new LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.GeometryNodeViewer<Vector2>(),
					new TextMeshNodeViewer<Vector2>(0.0075, false, "Calibri", 1.0, false, false),
				},
				new IGeometryViewer<Vector2>[]
				{
					new ColorWithoutLightingGeometryViewer(shaderPath, 0, false),
					new ColorWithoutLightingGeometryViewer(shaderPath, 5, true),
					new ThinWireWithDashGeometryViewer(shaderPath2, 10, false),
					new TextMeshFilledGeometryViewer<Vector2>(shaderPath, 7, false),
				});
		}

	}
}

using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.Scene
{
	public static partial class Helper
	{
		/// <summary>
		/// A view mode of the plane without viewers: black wires and fills, black text.
		/// </summary>
		public static ISceneViewMode<Vector2> CreateDefaultSceneViewMode2D()
		{
			var wire = new CurveMaterial<Vector2>(1.0, new ColorBrush(Colors.Black));
			var material = new SurfaceMaterial<Vector2>(SurfaceModes.WireAndFillOnly, new ColorBrush(Colors.Black), null, wire);
			var textMaterial = new TextMaterial<Vector2>("Calibri", 12.0, color: Colors.Black);
			return new SceneViewMode<Vector2>(material, textMaterial);
		}
	}
}

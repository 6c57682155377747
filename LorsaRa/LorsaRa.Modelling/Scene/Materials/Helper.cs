using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;

namespace LorsaRa.Modelling.Scene.Materials
{
	/// <summary>
	/// Reading the materials whatever their kind.
	/// </summary>
	public static class Helper
	{
		public static IMeshParameters<V> MeshParameters<V>(IMaterial<V> material)
		{
			return material?.MeshParameters;
		}

		/// <summary>
		/// The colour the material paints with: of its fill, its brush or its text; null when it
		/// paints with no colour brush.
		/// </summary>
		public static IColor Color<V>(this IMaterial<V> material)
		{
			switch (material)
			{
				case SurfaceMaterial<V> surface:
					return (surface.Fill as ColorBrush)?.Color;
				case CurveMaterial<V> curve:
					return (curve.Brush as ColorBrush)?.Color;
				case PointMaterial<V> point:
					return (point.Fill as ColorBrush)?.Color;
				case TextMaterial<V> text:
					return text.Color;
				default:
					return null;
			}
		}
	}
}

using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// Something that draws nodes with a material of its own where a node has none (a view mode).
	/// </summary>
	public interface IHaveDefaultMaterial<V>
	{
		IMaterial<V> DefaultMaterial { get; }
	}

	public static partial class Helper
	{
		/// <summary>
		/// The curve material of the outlines where nothing else decides it: the wire of the
		/// default surface material of <paramref name="owner"/>, else a thin black line.
		/// </summary>
		public static CurveMaterial<V> DefaultCurveMaterial<V>(IHaveDefaultMaterial<V> owner)
		{
			var wire = (owner?.DefaultMaterial as SurfaceMaterial<V>)?.Wire;
			return wire ?? new CurveMaterial<V>(1.0, new ColorBrush(new ColorSRGB(0, 0, 0)));
		}
	}
}

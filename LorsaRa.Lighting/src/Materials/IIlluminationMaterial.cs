/*
 * Declares what a lighting material exposes: a color, a scalar reflectance and opacity, and
 * per-channel reflectance and transparency spectra.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Common.Colors;

namespace LorsaRa.Lighting.Materials
{
	public interface IIlluminationMaterial : IMaterial<Vector3>
	#region Properties

	{
		ColorScRGB Color { get; }
		double Reflectance { get; }
		double Opacity { get; }
		Vector3 ReflectanceSpectrum { get; }
		Vector3 TransparencySpectrum { get; }
		#endregion
	}
	
}

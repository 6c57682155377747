using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Materials
{
	/// <summary>
	/// Measures the size of texts written in a font; the program gives one that knows its fonts.
	/// </summary>
	public interface ITextMeasurement
	{
		/// <param name="fontFamily">Null measures in the default family of the measurement.</param>
		/// <param name="letterSpacing">The space added after each letter, in the units of the size.</param>
		/// <param name="scale">The ratio of the measured size to the size in the font's units.</param>
		Size2 Measure(string text, string fontFamily, double fontSize, FontWeights weight, FontStyles style, double letterSpacing, double scale);
	}
}

/*
 * Measures the size a text takes in WPF. It builds a typeface from the asked family or fallback
 * families, with the scene's weight and style converted through Helper, lays the text out with
 * FormattedText, widens it for letter spacing and multiplies both sides by scale.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;

namespace LorsaRa.Modelling.WPF.Scene
{
	/// <summary>
	/// Measures texts with the fonts of WPF.
	/// </summary>
	public class TextMeasurement : ITextMeasurement
	{
		/// <param name="defaultFontFamily">The family of the texts measured without one.</param>
		public TextMeasurement(string defaultFontFamily)
		{
			DefaultFontFamily = defaultFontFamily;
		}

		public string DefaultFontFamily { get; }

		public Size2 Measure(string text, string fontFamily, double fontSize, LorsaRa.Modelling.Materials.FontWeights weight, LorsaRa.Modelling.Materials.FontStyles style, double letterSpacing, double scale)
		{
			// Empty text or a size of zero or less gives a zero size, before any font lookup.
			if (string.IsNullOrEmpty(text) || fontSize <= 0)
			{
				return Size2.Zero;
			}
			// Tries the installed asked family, then the installed default one, and lastly builds
			// a family by name alone.
			var family = Helper.GetFontFamily(fontFamily) ?? Helper.GetFontFamily(DefaultFontFamily) ?? new FontFamily(DefaultFontFamily ?? "Calibri");
			var typeface = new Typeface(family, Helper.Convert(style), Helper.Convert(weight), System.Windows.FontStretches.Normal);
			var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, 1.0);
			// Spacing is per character, relative to font size: spacing 0.1, size 20, five
			// characters add 10 units; trailing spaces count too.
			double width = formatted.WidthIncludingTrailingWhitespace + letterSpacing * fontSize * text.Length;
			return new Size2(width * scale, formatted.Height * scale);
		}
	}
}

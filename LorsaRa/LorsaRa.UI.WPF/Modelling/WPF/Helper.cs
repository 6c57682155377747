using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.WPF
{
	/// <summary>
	/// The materials of the scene in the types of WPF, and the activators of the view types.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// Registers the activators of the view modes and of the multisampling modes.
		/// </summary>
		public static void AddXMLActivators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			activators[typeof(SceneViewMode<Vector3>).ToString()] = new SceneViewMode<Vector3>.Activator();
			activators[typeof(SceneViewMode<Vector2>).ToString()] = new SceneViewMode<Vector2>.Activator();
			activators[typeof(LorsaRa.Modelling.Sharpdx.MultisampleMode).ToString()] = new LorsaRa.Modelling.Sharpdx.MultisampleMode.Activator();
		}

		public static FontWeight Convert(this LorsaRa.Modelling.Materials.FontWeights weight)
		{
			return FontWeight.FromOpenTypeWeight((int)weight);
		}

		public static FontStyle Convert(this LorsaRa.Modelling.Materials.FontStyles style)
		{
			switch (style)
			{
				case LorsaRa.Modelling.Materials.FontStyles.Italic:
					return System.Windows.FontStyles.Italic;
				case LorsaRa.Modelling.Materials.FontStyles.Oblique:
					return System.Windows.FontStyles.Oblique;
				default:
					return System.Windows.FontStyles.Normal;
			}
		}

		public static TextAlignment Convert(this Alignment alignment)
		{
			switch (alignment)
			{
				case Alignment.Center:
					return TextAlignment.Center;
				case Alignment.End:
					return TextAlignment.Right;
				default:
					return TextAlignment.Left;
			}
		}

		/// <summary>
		/// The installed font family named <paramref name="familyName"/>; null when there is none.
		/// </summary>
		public static FontFamily GetFontFamily(string familyName)
		{
			if (string.IsNullOrEmpty(familyName))
			{
				return null;
			}
			return Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == familyName || f.FamilyNames.Values.Contains(familyName));
		}
	}
}

/*
 * Adds more localized strings to the Resources class. Each property looks up its own key through
 * the shared ResourceManager in the culture held by Culture. A null Culture means the thread's
 * current UI culture is used, and a key that no resource set has gives null rather than an
 * exception.
 */
namespace LorsaRa.Modelling.Properties
{
	public partial class Resources
	{
		/// <summary>
		/// The property name and the lookup key are the same text, and nothing but that string ties
		/// them together. Renaming a key in the resources without changing this literal makes the
		/// getter return null. The compiler does not catch the mismatch.
		/// </summary>
		public static string FactoryMode_TwoCorners
		{
			get { return ResourceManager.GetString("FactoryMode_TwoCorners", Culture); }
		}

		public static string FactoryMode_TwoEdges
		{
			get { return ResourceManager.GetString("FactoryMode_TwoEdges", Culture); }
		}

		public static string Point
		{
			get { return ResourceManager.GetString("Point", Culture); }
		}

		public static string Line
		{
			get { return ResourceManager.GetString("Line", Culture); }
		}

		public static string Rectangle
		{
			get { return ResourceManager.GetString("Rectangle", Culture); }
		}

		public static string Triangle
		{
			get { return ResourceManager.GetString("Triangle", Culture); }
		}

		public static string Polygon
		{
			get { return ResourceManager.GetString("Polygon", Culture); }
		}

		public static string Polyline
		{
			get { return ResourceManager.GetString("Polyline", Culture); }
		}

		public static string Ellipse
		{
			get { return ResourceManager.GetString("Ellipse", Culture); }
		}

		public static string FactoryMode_CenterAndCorner
		{
			get { return ResourceManager.GetString("FactoryMode_CenterAndCorner", Culture); }
		}

		public static string Snapper
		{
			get { return ResourceManager.GetString("Snapper", Culture); }
		}

		public static string Translator
		{
			get { return ResourceManager.GetString("Translator", Culture); }
		}

		public static string Rotator
		{
			get { return ResourceManager.GetString("Rotator", Culture); }
		}

		public static string CenterTranslator
		{
			get { return ResourceManager.GetString("CenterTranslator", Culture); }
		}

		public static string AlignTranslator
		{
			get { return ResourceManager.GetString("AlignTranslator", Culture); }
		}

		public static string DirectionPointRotator
		{
			get { return ResourceManager.GetString("DirectionPointRotator", Culture); }
		}

		public static string GridNodeItemsRotator
		{
			get { return ResourceManager.GetString("GridNodeItemsRotator", Culture); }
		}

		public static string GuideLines
		{
			get { return ResourceManager.GetString("GuideLines", Culture); }
		}

		public static string DistanceMeasurement
		{
			get { return ResourceManager.GetString("DistanceMeasurement", Culture); }
		}
	}
}

namespace LorsaRa.Modelling.Properties
{
	public partial class Resources
	{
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
	}
}

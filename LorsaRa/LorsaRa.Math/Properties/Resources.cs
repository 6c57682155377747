/*
 * Gives typed access to the assembly's string resources: each static property looks up its key
 * through one shared ResourceManager in Culture.
 */
namespace LorsaRa.Math.Properties
{
	/// <summary>
	/// The strings of LorsaRa.Math, looked up in Resources.resx.
	/// </summary>
	public class Resources
	{
		/// <summary>
		/// Created on first use by the ResourceManager getter and reused for all later lookups.
		/// </summary>
		private static global::System.Resources.ResourceManager resourceMan;

		internal Resources()
		{
		}

		public static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
				{
					// The base name must match the embedded resource's full name, namespace
					// included. Otherwise lookups throw MissingManifestResourceException.
					resourceMan = new global::System.Resources.ResourceManager("LorsaRa.Math.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		/// <summary>
		/// When Culture is left null, ResourceManager uses the thread's current UI culture.
		/// </summary>
		public static global::System.Globalization.CultureInfo Culture { get; set; }

		public static string Area
		{
			// Each key is the property's own name, and GetString returns null for a key the
			// resources lack.
			get { return ResourceManager.GetString("Area", Culture); }
		}

		public static string Cuboid
		{
			get { return ResourceManager.GetString("Cuboid", Culture); }
		}

		public static string Cylinder
		{
			get { return ResourceManager.GetString("Cylinder", Culture); }
		}

		public static string Diameter
		{
			get { return ResourceManager.GetString("Diameter", Culture); }
		}

		public static string Ellipsoid
		{
			get { return ResourceManager.GetString("Ellipsoid", Culture); }
		}

		public static string End
		{
			get { return ResourceManager.GetString("End", Culture); }
		}

		public static string ExtrudedGeometry
		{
			get { return ResourceManager.GetString("ExtrudedGeometry", Culture); }
		}

		public static string Geometry
		{
			get { return ResourceManager.GetString("Geometry", Culture); }
		}

		public static string Points
		{
			get { return ResourceManager.GetString("Points", Culture); }
		}
	}
}

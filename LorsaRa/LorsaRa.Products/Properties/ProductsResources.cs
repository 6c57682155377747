/*
 * Gives the localized strings of LorsaRa.Products by key, each read from the shared
 * ResourceManager in the culture set in Culture.
 */
namespace LorsaRa.Products.Properties
{
	/// <summary>
	/// The strings of LorsaRa.Products, looked up in the current culture.
	/// </summary>
	public class Resources
	{
		private static global::System.Resources.ResourceManager _resourceManager;

		internal Resources()
		{
		}

		/// <summary>
		/// Made once on first use; it looks in this class's assembly for resources named
		/// LorsaRa.Products.Properties.Resources.
		/// </summary>
		public static global::System.Resources.ResourceManager ResourceManager => _resourceManager ??= new global::System.Resources.ResourceManager("LorsaRa.Products.Properties.Resources", typeof(Resources).Assembly);

		public static global::System.Globalization.CultureInfo Culture { get; set; }

		public static string Position => ResourceManager.GetString("Position", Culture);

		public static string Type => ResourceManager.GetString("Type", Culture);
	}
}

/*
 * Gives localized strings by key: each static property asks the shared ResourceManager for its key
 * in Culture, so every read follows whatever culture is set at the moment of the call.
 */
namespace LorsaRa.Data.Properties
{
	/// <summary>
	/// The strings of LorsaRa.Data, looked up in the current culture.
	/// </summary>
	public class Resources
	{
		private static global::System.Resources.ResourceManager _resourceManager;

		internal Resources()
		{
		}

		/// <summary>
		/// Made on first use and then reused; it looks for the resources named
		/// LorsaRa.Data.Properties.Resources in the assembly that holds this class.
		/// </summary>
		public static global::System.Resources.ResourceManager ResourceManager => _resourceManager ??= new global::System.Resources.ResourceManager("LorsaRa.Data.Properties.Resources", typeof(Resources).Assembly);

		/// <summary>
		/// Null lets the ResourceManager use the current UI culture of the calling thread.
		/// </summary>
		public static global::System.Globalization.CultureInfo Culture { get; set; }

		/// <summary>
		/// GetString gives null when the key is found in no culture searched.
		/// </summary>
		public static string Address => ResourceManager.GetString("Address", Culture);

		public static string Company => ResourceManager.GetString("Company", Culture);

		public static string CompanyRegistrationNumber => ResourceManager.GetString("CompanyRegistrationNumber", Culture);

		public static string Email => ResourceManager.GetString("Email", Culture);

		public static string FirstName => ResourceManager.GetString("FirstName", Culture);

		public static string Groups_Name => ResourceManager.GetString("Groups_Name", Culture);

		public static string LastName => ResourceManager.GetString("LastName", Culture);

		public static string PhoneNumber => ResourceManager.GetString("PhoneNumber", Culture);

		public static string VATRegistrationNumber => ResourceManager.GetString("VATRegistrationNumber", Culture);
	}
}

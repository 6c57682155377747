/*
 * Gives typed access to the library's localized texts. A ResourceManager over the embedded
 * resources of this assembly is created on first use, and each static property looks up the string
 * whose key is its own name, in Culture. ResourceManager.GetString returns null for a key the
 * resources lack, so each property then yields null.
 */
using System.Globalization;
using System.Resources;

namespace LorsaRa.UI.WPF.Properties
{
	/// <summary>
	/// The texts of the library, one resource a key.
	/// </summary>
	public class Resources
	{
		/// <summary>
		/// Null until ResourceManager is first read; it holds the manager for all later lookups.
		/// </summary>
		static ResourceManager _resourceManager;

		/// <summary>
		/// Internal so that other assemblies cannot make instances; every member is static.
		/// </summary>
		internal Resources()
		{
		}

		/// <summary>
		/// The base name must match the name of the embedded resources, or each lookup throws
		/// MissingManifestResourceException.
		/// </summary>
		public static ResourceManager ResourceManager => _resourceManager ??= new ResourceManager("LorsaRa.UI.WPF.Properties.Resources", typeof(Resources).Assembly);

		/// <summary>
		/// Null makes lookups use the current UI culture of the calling thread; a change applies
		/// only to strings read after it.
		/// </summary>
		public static CultureInfo Culture { get; set; }

		/// <summary>
		/// nameof ties the key to the property's name, so renaming a property changes the key it
		/// looks up.
		/// </summary>
		public static string Back => ResourceManager.GetString(nameof(Back), Culture);

		public static string Clear => ResourceManager.GetString(nameof(Clear), Culture);

		public static string CommandHelper_HelpCommand => ResourceManager.GetString(nameof(CommandHelper_HelpCommand), Culture);

		public static string Confirm => ResourceManager.GetString(nameof(Confirm), Culture);

		public static string Copy => ResourceManager.GetString(nameof(Copy), Culture);

		public static string Cut => ResourceManager.GetString(nameof(Cut), Culture);

		public static string Documents_SaveChangesQuestion => ResourceManager.GetString(nameof(Documents_SaveChangesQuestion), Culture);

		public static string File => ResourceManager.GetString(nameof(File), Culture);

		public static string FindAndReplace => ResourceManager.GetString(nameof(FindAndReplace), Culture);

		public static string Finish => ResourceManager.GetString(nameof(Finish), Culture);

		/// <summary>
		/// Each read asks the manager again; nothing caches the string, so a change of Culture
		/// shows on the next read.
		/// </summary>
		public static string ItemCount => ResourceManager.GetString(nameof(ItemCount), Culture);

		public static string LastChanged => ResourceManager.GetString(nameof(LastChanged), Culture);

		public static string LoadingData => ResourceManager.GetString(nameof(LoadingData), Culture);

		public static string Next => ResourceManager.GetString(nameof(Next), Culture);

		public static string No => ResourceManager.GetString(nameof(No), Culture);

		public static string OK => ResourceManager.GetString(nameof(OK), Culture);

		public static string Paste => ResourceManager.GetString(nameof(Paste), Culture);

		public static string Redo => ResourceManager.GetString(nameof(Redo), Culture);

		public static string Refresh => ResourceManager.GetString(nameof(Refresh), Culture);

		public static string ReportExportCommand => ResourceManager.GetString(nameof(ReportExportCommand), Culture);

		public static string ReportPrint_PrintCommand => ResourceManager.GetString(nameof(ReportPrint_PrintCommand), Culture);

		public static string RestartQuestion => ResourceManager.GetString(nameof(RestartQuestion), Culture);

		public static string Search => ResourceManager.GetString(nameof(Search), Culture);

		public static string Select => ResourceManager.GetString(nameof(Select), Culture);

		public static string Undo => ResourceManager.GetString(nameof(Undo), Culture);

		public static string View => ResourceManager.GetString(nameof(View), Culture);

		public static string Yes => ResourceManager.GetString(nameof(Yes), Culture);

		/// <summary>
		/// Keys need not be in alphabetical order; only the key matters for the lookup.
		/// </summary>
		public static string ValueIsRequired => ResourceManager.GetString(nameof(ValueIsRequired), Culture);

		public static string NotANumber => ResourceManager.GetString(nameof(NotANumber), Culture);

		public static string NotAWholeNumber => ResourceManager.GetString(nameof(NotAWholeNumber), Culture);

		public static string ClearFilters => ResourceManager.GetString(nameof(ClearFilters), Culture);

		public static string ValueOutOfRange => ResourceManager.GetString(nameof(ValueOutOfRange), Culture);

		public static string InvalidEmail => ResourceManager.GetString(nameof(InvalidEmail), Culture);

		public static string Save => ResourceManager.GetString(nameof(Save), Culture);

		public static string DontSave => ResourceManager.GetString(nameof(DontSave), Culture);

		public static string Colors => ResourceManager.GetString(nameof(Colors), Culture);

		public static string MatchCase => ResourceManager.GetString(nameof(MatchCase), Culture);

		/// <summary>
		/// Like the others, this yields null when neither the culture's resources nor the neutral
		/// ones hold the key.
		/// </summary>
		public static string MatchPart => ResourceManager.GetString(nameof(MatchPart), Culture);
	}
}

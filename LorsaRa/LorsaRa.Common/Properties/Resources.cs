/*
 * Looks up the library's localized texts. Each static property asks one shared resource manager
 * for the string named like that property, in the culture set on Culture. The manager is created
 * on first use from this assembly's resources under a fixed base name. Setting Culture changes the
 * language of every later lookup. When Culture is null, the manager uses the thread's current UI
 * culture.
 */
using System.Globalization;
using System.Resources;

namespace LorsaRa.Common.Properties
{
	/// <summary>
	/// The texts of the library, one resource a key.
	/// </summary>
	public class Resources
	{
		/// <summary>
		/// Made by the first read of ResourceManager and kept for all later reads.
		/// </summary>
		static ResourceManager _resourceManager;

		/// <summary>
		/// Internal, so code outside the library cannot create instances; every member is static.
		/// </summary>
		internal Resources()
		{
		}

		/// <summary>
		/// Built lazily on first read. The base name must match the embedded resource name, or
		/// every lookup throws a MissingManifestResourceException.
		/// </summary>
		public static ResourceManager ResourceManager => _resourceManager ??= new ResourceManager("LorsaRa.Common.Properties.Resources", typeof(Resources).Assembly);

		/// <summary>
		/// When a key is missing in the set culture, the lookup falls back through its parent
		/// cultures to the neutral resources.
		/// </summary>
		public static CultureInfo Culture { get; set; }

		/// <summary>
		/// Each property reads the resource anew on every access, so a change of Culture shows on
		/// the next read. A key found in no culture gives null.
		/// </summary>
		public static string Add => ResourceManager.GetString(nameof(Add), Culture);

		public static string Apply => ResourceManager.GetString(nameof(Apply), Culture);

		public static string Cancel => ResourceManager.GetString(nameof(Cancel), Culture);

		/// <summary>
		/// Names with an underscore are resource keys as they stand. Because nameof ties each
		/// property name to its key, renaming a property changes the key it asks for, and that
		/// property then returns null unless the resource is renamed too.
		/// </summary>
		public static string Centi_Shortcut => ResourceManager.GetString(nameof(Centi_Shortcut), Culture);

		public static string Close => ResourceManager.GetString(nameof(Close), Culture);

		public static string Color => ResourceManager.GetString(nameof(Color), Culture);

		public static string Content => ResourceManager.GetString(nameof(Content), Culture);

		public static string Deci_Shortcut => ResourceManager.GetString(nameof(Deci_Shortcut), Culture);

		public static string Default => ResourceManager.GetString(nameof(Default), Culture);

		public static string DefaultValues => ResourceManager.GetString(nameof(DefaultValues), Culture);

		public static string Depth => ResourceManager.GetString(nameof(Depth), Culture);

		public static string Description => ResourceManager.GetString(nameof(Description), Culture);

		public static string Distance => ResourceManager.GetString(nameof(Distance), Culture);

		/// <summary>
		/// This text is looked up only when read, so its language is decided by the culture in
		/// force at that moment, not at startup.
		/// </summary>
		public static string Documents_SaveFailed => ResourceManager.GetString(nameof(Documents_SaveFailed), Culture);

		public static string Edit => ResourceManager.GetString(nameof(Edit), Culture);

		public static string FloorPlan => ResourceManager.GetString(nameof(FloorPlan), Culture);

		public static string Giga_Shortcut => ResourceManager.GetString(nameof(Giga_Shortcut), Culture);

		public static string Group_General => ResourceManager.GetString(nameof(Group_General), Culture);

		public static string Group_Settings => ResourceManager.GetString(nameof(Group_Settings), Culture);

		public static string Group_Technical => ResourceManager.GetString(nameof(Group_Technical), Culture);

		public static string Hecto_Shortcut => ResourceManager.GetString(nameof(Hecto_Shortcut), Culture);

		public static string Height => ResourceManager.GetString(nameof(Height), Culture);

		public static string Inch_Shortcut => ResourceManager.GetString(nameof(Inch_Shortcut), Culture);

		public static string Infinity => ResourceManager.GetString(nameof(Infinity), Culture);

		public static string Kilo_Shortcut => ResourceManager.GetString(nameof(Kilo_Shortcut), Culture);

		public static string Latitude => ResourceManager.GetString(nameof(Latitude), Culture);

		public static string Length => ResourceManager.GetString(nameof(Length), Culture);

		public static string Loading => ResourceManager.GetString(nameof(Loading), Culture);

		public static string Login => ResourceManager.GetString(nameof(Login), Culture);

		public static string Logout => ResourceManager.GetString(nameof(Logout), Culture);

		public static string Longitude => ResourceManager.GetString(nameof(Longitude), Culture);

		public static string Memo => ResourceManager.GetString(nameof(Memo), Culture);

		public static string Meter_Shortcut => ResourceManager.GetString(nameof(Meter_Shortcut), Culture);

		public static string Micro_Shortcut => ResourceManager.GetString(nameof(Micro_Shortcut), Culture);

		public static string Mile_Shortcut => ResourceManager.GetString(nameof(Mile_Shortcut), Culture);

		public static string Milli_Shortcut => ResourceManager.GetString(nameof(Milli_Shortcut), Culture);

		public static string Mode => ResourceManager.GetString(nameof(Mode), Culture);

		public static string Name => ResourceManager.GetString(nameof(Name), Culture);

		public static string Nano_Shortcut => ResourceManager.GetString(nameof(Nano_Shortcut), Culture);

		public static string NewProject => ResourceManager.GetString(nameof(NewProject), Culture);

		public static string PlaneAngle_Name => ResourceManager.GetString(nameof(PlaneAngle_Name), Culture);

		public static string Project => ResourceManager.GetString(nameof(Project), Culture);

		public static string Properties => ResourceManager.GetString(nameof(Properties), Culture);

		public static string Remove => ResourceManager.GetString(nameof(Remove), Culture);

		public static string UIDocumentsRecentMenuItem_Header => ResourceManager.GetString(nameof(UIDocumentsRecentMenuItem_Header), Culture);

		public static string UIDocuments_NewCommand => ResourceManager.GetString(nameof(UIDocuments_NewCommand), Culture);

		public static string UIDocuments_OpenCommand => ResourceManager.GetString(nameof(UIDocuments_OpenCommand), Culture);

		public static string UIDocuments_SaveAllCommand => ResourceManager.GetString(nameof(UIDocuments_SaveAllCommand), Culture);

		public static string UIDocuments_SaveAsCommand => ResourceManager.GetString(nameof(UIDocuments_SaveAsCommand), Culture);

		public static string UIDocuments_SaveCommand => ResourceManager.GetString(nameof(UIDocuments_SaveCommand), Culture);

		public static string Width => ResourceManager.GetString(nameof(Width), Culture);

		/// <summary>
		/// To add a text, add a resource entry and a property of the same name here, since each
		/// property reads only its own name.
		/// </summary>
		public static string Yard_Shortcut => ResourceManager.GetString(nameof(Yard_Shortcut), Culture);
	}
}

/*
 * Turns resource keys into text for the culture named by Language; both indexers resolve through
 * FindString, and any failed or empty lookup yields the key itself.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BuildingDesign.Server.Services {
	public class ResourceValueLocalizer : IStringMultilingualLocalizer
	{
		public ResourceValueLocalizer (string defaultLanguage)
		{
			ValidationHelper.ValidateNonNullOrEmptyArgument(defaultLanguage, nameof(defaultLanguage));
			Language = defaultLanguage;
		}

		public LocalizedString this[string name] => GetString(name);

		public LocalizedString this[string name, params object[] arguments] => GetFormattedString(name, arguments);

		/// <summary>
		/// Read again on every lookup, so setting it changes the culture of later results.
		/// </summary>
		public string Language { get; set; }

		public IEnumerable<LocalizedString> GetAllStrings (bool includeParentCultures) => throw new NotSupportedException();

		private LocalizedString GetFormattedString (string name, object [] arguments)
		{
			var val = FindString(name);
			// When lookup fails, the key becomes the format pattern; format errors are not caught
			// here.
			var resultString = string.Format(val, arguments);
			return new LocalizedString(name, resultString);
		}

		private LocalizedString GetString (string name) => new LocalizedString(name, FindString(name), true);

		private string FindString (string name)
		{
			try
			{
				// An unknown culture name throws here and the catch returns the key.
				var culture = CultureInfo.GetCultureInfo(Language);
				return new ResourceValue<string>(name)[culture, name] ?? name;
			}
			catch
			{
				return name;
			}
		}
	}
}

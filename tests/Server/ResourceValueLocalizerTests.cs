/*
 * Checks ResourceValueLocalizer against a resource manager registered once for the class, which
 * gives Czech texts for "cs" and English texts for any other culture. The localizer's indexer
 * looks up a key and optionally formats it with arguments. It falls back to the key itself when
 * either the key or the culture can't be found.
 */
using System.Globalization;
using System.Resources;
using BuildingDesign.Server.Services;
using LorsaRa.Common.Collections;
using Xunit;

namespace BuildingDesign.Tests.Server
{
	public class ResourceValueLocalizerTests
	{
		/// <summary>
		/// A resource manager over one embedded set per culture, as a program registers its Resources.
		/// </summary>
		class CultureResources : ResourceManager
		{
			/// <summary>
			/// Builds a fresh set on each call from a fixed list, ignoring createIfNotExists and
			/// tryParents. Any culture whose two-letter language isn't "cs" gets the English list.
			/// </summary>
			protected override ResourceSet InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
			{
				var set = new ResourceSet(new ResourceListReader(culture.TwoLetterISOLanguageName == "cs"
					? new[] { ("Greeting", "Ahoj"), ("Format", "Dny: {0}") }
					: new[] { ("Greeting", "Hello"), ("Format", "Days: {0}") }));
				return set;
			}
		}

		/// <summary>
		/// Serves a fixed key-value list to ResourceSet through a Hashtable enumerator; a repeated
		/// key would keep its last value.
		/// </summary>
		class ResourceListReader : IResourceReader
		{
			readonly (string Key, string Value)[] _items;
			public ResourceListReader((string, string)[] items) { _items = items; }
			public System.Collections.IDictionaryEnumerator GetEnumerator()
			{
				var table = new System.Collections.Hashtable();
				foreach (var item in _items) table[item.Key] = item.Value;
				return table.GetEnumerator();
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
			public void Close() { }
			public void Dispose() { }
		}

		/// <summary>
		/// The static constructor registers the manager once, before any test of the class runs.
		/// </summary>
		static ResourceValueLocalizerTests()
		{
			ResourceValue<string>.AddResourceSet(new CultureResources());
		}

		[Fact]
		public void GivesTheRegisteredTextInItsLanguage()
		{
			var localizer = new ResourceValueLocalizer("cs");
			Assert.Equal("Ahoj", localizer["Greeting"].Value);

			// Changing Language switches the texts for later lookups on the same localizer.
			localizer.Language = "en";
			Assert.Equal("Hello", localizer["Greeting"].Value);
		}

		[Fact]
		public void GivesTheKeyForAnUnknownKeyOrCulture()
		{
			Assert.Equal("NoSuchKey", new ResourceValueLocalizer("en")["NoSuchKey"].Value);
			Assert.Equal("Greeting", new ResourceValueLocalizer("not a culture")["Greeting"].Value);
		}

		[Fact]
		public void FormatsTheTextWithItsArguments()
		{
			// "Dny: {0}" formatted with 3 gives "Dny: 3".
			Assert.Equal("Dny: 3", new ResourceValueLocalizer("cs")["Format", 3].Value);
		}

		[Fact]
		public void RefusesAnEmptyStartingLanguage()
		{
			Assert.Throws<System.ArgumentException>(() => new ResourceValueLocalizer(""));
		}
	}
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Common.Text
{
	/// <summary>
	/// How a text is searched for.
	/// </summary>
	public class SearchingOptions
	{
		public SearchingOptions(RegexOptions options, bool matchCase, bool matchWholeWord, bool matchPart)
		{
			Options = options;
			MatchCase = matchCase;
			MatchWholeWord = matchWholeWord;
			MatchPart = matchPart;
		}

		public RegexOptions Options { get; }

		public bool MatchCase { get; }

		public bool MatchWholeWord { get; }

		/// <summary>
		/// True finds the text within a longer text; false only a text equal to it.
		/// </summary>
		public bool MatchPart { get; }
	}

	/// <summary>
	/// Where the text searched for stands in a text.
	/// </summary>
	public class TextMatch
	{
		public TextMatch(int index, int length)
		{
			Index = index;
			Length = length;
		}

		public int Index { get; }

		public int Length { get; }
	}

	/// <summary>
	/// The places of a text searched for within <see cref="FullText"/>; found again when the full
	/// text changes.
	/// </summary>
	public class TextMatchList : IReadOnlyList<TextMatch>
	{
		readonly Regex _regex;
		string _fullText;
		TextMatch[] _matches = Array.Empty<TextMatch>();

		public TextMatchList(string fullText, string pattern, RegexOptions options, bool matchCase, bool matchWholeWord, bool matchPart)
		{
			ValidationHelper.ValidateNonNullOrEmptyArgument(pattern, nameof(pattern));

			string expression = Regex.Escape(pattern);
			if (matchWholeWord)
			{
				expression = @"\b" + expression + @"\b";
			}
			if (!matchPart)
			{
				expression = "^" + expression + "$";
			}
			_regex = new Regex(expression, matchCase ? options : options | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			FullText = fullText;
		}

		public string FullText
		{
			get => _fullText;
			set
			{
				_fullText = value;
				var matches = new List<TextMatch>();
				if (value != null)
				{
					foreach (Match match in _regex.Matches(value))
					{
						matches.Add(new TextMatch(match.Index, match.Length));
					}
				}
				_matches = matches.ToArray();
			}
		}

		public int Count => _matches.Length;

		public TextMatch this[int index] => _matches[index];

		public IEnumerator<TextMatch> GetEnumerator() => ((IEnumerable<TextMatch>)_matches).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// A value in which the text searched for was found.
	/// </summary>
	public interface IMatchingItem
	{
		/// <summary>
		/// The object whose value holds the text.
		/// </summary>
		object Data { get; }

		TextMatchList Matches { get; }

		/// <summary>
		/// Where in the object the value is, such as its property.
		/// </summary>
		object SearchContext { get; }

		/// <summary>
		/// The culture of the value searched in a multi culture text; null for a plain text.
		/// </summary>
		CultureInfo SearchCulture { get; }
	}

	public class MatchingItem : IMatchingItem
	{
		public MatchingItem(object data, TextMatchList matches, object searchContext, CultureInfo searchCulture)
		{
			Data = data;
			Matches = matches;
			SearchContext = searchContext;
			SearchCulture = searchCulture;
		}

		public object Data { get; }

		public TextMatchList Matches { get; }

		public object SearchContext { get; }

		public CultureInfo SearchCulture { get; }
	}

	/// <summary>
	/// Finds and replaces texts in the values of properties of objects.
	/// </summary>
	public interface IFindAndReplacePropertyService
	{
		INotifyChangeList<CultureInfo> Cultures { get; }

		IEnumerable<IProperty> Properties { get; set; }

		INotifyChangeList<CultureInfo> SearchCultures { get; }

		INotifyChangeList<IProperty> SearchProperties { get; }

		/// <summary>
		/// The properties whose values texts can be found in.
		/// </summary>
		INotifyChangeList<IProperty> UsableProperties { get; }

		bool CanFind(IList data, string text);

		bool CanReplace(IMatchingItem item, string text, string replacementText);

		bool CanReplaceAll(IListWithCurrent<IMatchingItem> data, string text, string replacementText);

		Task<IListWithCurrent<IMatchingItem>> Find(IList data, string text, CancellationToken cancellationToken);

		Task Replace(IMatchingItem item, string text, string replacementText);

		Task ReplaceAll(IListWithCurrent<IMatchingItem> data, string text, string replacementText);
	}
}

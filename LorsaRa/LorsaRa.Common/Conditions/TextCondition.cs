/*
 * Matches strings against Text after bringing both to one form chosen by the TextType flags, by
 * equality or by holding Text, with or without regard to case. An empty or null Text lets every
 * item pass; otherwise a null item fails. Each setting raises a change notification through
 * SetValue and is written by Serialize.
 */
using System;
using System.Globalization;
using LorsaRa.Common.Text;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Conditions
{
	/// <summary>
	/// Lets pass the texts that match <see cref="Text"/>: equal to it, or holding it when
	/// <see cref="MatchPart"/> is set. Integers are compared without group separators and file
	/// paths without regard to the kind of slash.
	/// </summary>
	public class TextCondition : Condition<string>
	{
		string _text;
		FindTextTypes _textType = FindTextTypes.ArgumentMatch;
		bool _matchCase;
		bool _matchPart;

		public string Text
		{
			get => _text;
			set => SetValue(nameof(Text), _text != value, value, ref _text);
		}

		public FindTextTypes TextType
		{
			get => _textType;
			set => SetValue(nameof(TextType), _textType != value, value, ref _textType);
		}

		public bool MatchCase
		{
			get => _matchCase;
			set => SetValue(nameof(MatchCase), _matchCase != value, value, ref _matchCase);
		}

		public bool MatchPart
		{
			get => _matchPart;
			set => SetValue(nameof(MatchPart), _matchPart != value, value, ref _matchPart);
		}

		public override bool IsAlwaysSatisfied() => string.IsNullOrEmpty(Text);

		public override bool IsSatisfied(string item)
		{
			if (IsAlwaysSatisfied())
			{
				return true;
			}
			// Checked after the empty Text case, so a null item passes only when Text is empty.
			if (item == null)
			{
				return false;
			}

			string text = Normalize(Text);
			item = Normalize(item);
			var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			// MatchPart or a Contains flag gives a part match: Text "ab" then matches "cabd",
			// which equality would reject.
			return MatchPart || (TextType & FindTextTypes.Contains) != 0
				? item.IndexOf(text, comparison) >= 0
				: string.Equals(item, text, comparison);
		}

		string Normalize(string text)
		{
			if ((TextType & FindTextTypes.IntegerWithGroupSeparators) != 0)
			{
				// With the culture's group separator ",", "1,234" and "1 234" both become "1234".
				text = text.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, string.Empty).Replace(" ", string.Empty);
			}
			if ((TextType & (FindTextTypes.PhisFilePath | FindTextTypes.PhisRelativeFilePath)) != 0)
			{
				text = text.Replace('\\', '/');
			}
			// Trimmed last, so leading and trailing whitespace never affects the match.
			return text.Trim();
		}

		public override void Clear() => Text = null;

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(Text, nameof(Text));
			data.Add(TextType, nameof(TextType), SerializationType.Value);
			data.Add(MatchCase, nameof(MatchCase), SerializationType.Value);
			data.Add(MatchPart, nameof(MatchPart), SerializationType.Value);
		}
	}
}

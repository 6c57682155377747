/*
 * Converts between an interval and its text for WPF bindings. Convert writes the bracketed form
 * using the culture's formatting, and ConvertBack parses it with the TypeDescriptor converter of
 * T. An end equal to the matching end of Full is written and read as empty text, so both
 * directions agree on unbounded ends.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using LorsaRa.Common.Containments;

namespace LorsaRa.Common.WPF.Converters
{
	/// <summary>
	/// Writes an interval as "[from; to]", with "(" or ")" for an end that is not included and
	/// nothing for an unbounded end, and reads such a text back (a single value is the interval
	/// holding only it).
	/// </summary>
	public class IntervalConverter<T> : IValueConverter where T : IComparable<T>
	{
		static readonly Interval<T> Full = Interval<T>.Full;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is IInterval<T> interval))
			{
				return value;
			}
			culture ??= CultureInfo.CurrentCulture;
			// A start equal to Full's start is left blank, so the text reads like "[; 5]".
			string from = interval.FromValue.Equals(Full.FromValue) ? string.Empty : ToText(interval.FromValue, culture);
			string to = interval.ToValue.Equals(Full.ToValue) ? string.Empty : ToText(interval.ToValue, culture);
			return $"{(interval.FromIncluded ? "[" : "(")}{from}; {to}{(interval.ToIncluded ? "]" : ")")}";
		}

		static string ToText(T value, CultureInfo culture) => value is IFormattable formattable ? formattable.ToString(null, culture) : value?.ToString();

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string text = (value as string)?.Trim();
			if (string.IsNullOrEmpty(text))
			{
				// Empty or blank text, or a value that is not a string, gives the full interval.
				return Full;
			}
			culture ??= CultureInfo.CurrentCulture;
			// A missing bracket counts as included, so "3; 5)" means from 3 included to 5
			// excluded.
			bool fromIncluded = !text.StartsWith("(", StringComparison.Ordinal);
			bool toIncluded = !text.EndsWith(")", StringComparison.Ordinal);
			text = text.TrimStart('[', '(').TrimEnd(']', ')');
			string[] ends = text.Split(';');
			// Text without ';', such as "4", becomes the interval holding only 4, and its brackets
			// are ignored.
			if (ends.Length == 1)
			{
				T single = Parse(ends[0], culture);
				return new Interval<T>(single);
			}
			// Text such as "1;2;3" is refused.
			if (ends.Length != 2)
			{
				throw new FormatException(text);
			}
			T from = string.IsNullOrWhiteSpace(ends[0]) ? Full.FromValue : Parse(ends[0], culture);
			T to = string.IsNullOrWhiteSpace(ends[1]) ? Full.ToValue : Parse(ends[1], culture);
			return new Interval<T>(from, fromIncluded, to, toIncluded);
		}

		static T Parse(string text, CultureInfo culture)
		{
			return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, culture, text.Trim());
		}
	}
}

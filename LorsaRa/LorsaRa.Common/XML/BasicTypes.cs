/*
 * Converts values of the basic types to culture-invariant text and back. ToText picks a format by
 * the value's runtime type, and TryParse finds a parser by Type. FromName maps a type's ToString
 * name to its Type, so a type name stored beside a value can select the parser. The name table is
 * filled from the parser table's keys, so both hold the same types. Enums and CultureInfo
 * subclasses count as basic without entries of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LorsaRa.Common.XML
{
	/// <summary>
	/// Text forms of the basic value types, culture invariant, so that a value written is read back
	/// unchanged.
	/// </summary>
	internal static class BasicTypes
	{
		/// <summary>
		/// Each parser reads the text ToText writes for its type and throws on bad text. The char
		/// parser takes the first character and throws on an empty string.
		/// </summary>
		static readonly Dictionary<Type, Func<string, object>> _parsers = new Dictionary<Type, Func<string, object>>
		{
			[typeof(string)] = s => s,
			[typeof(bool)] = s => bool.Parse(s),
			[typeof(char)] = s => s[0],
			[typeof(byte)] = s => byte.Parse(s, CultureInfo.InvariantCulture),
			[typeof(sbyte)] = s => sbyte.Parse(s, CultureInfo.InvariantCulture),
			[typeof(short)] = s => short.Parse(s, CultureInfo.InvariantCulture),
			[typeof(ushort)] = s => ushort.Parse(s, CultureInfo.InvariantCulture),
			[typeof(int)] = s => int.Parse(s, CultureInfo.InvariantCulture),
			[typeof(uint)] = s => uint.Parse(s, CultureInfo.InvariantCulture),
			[typeof(long)] = s => long.Parse(s, CultureInfo.InvariantCulture),
			[typeof(ulong)] = s => ulong.Parse(s, CultureInfo.InvariantCulture),
			[typeof(float)] = s => float.Parse(s, CultureInfo.InvariantCulture),
			[typeof(double)] = s => double.Parse(s, CultureInfo.InvariantCulture),
			[typeof(decimal)] = s => decimal.Parse(s, CultureInfo.InvariantCulture),
			[typeof(DateTime)] = s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
			[typeof(DateTimeOffset)] = s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
			[typeof(TimeSpan)] = s => TimeSpan.Parse(s, CultureInfo.InvariantCulture),
			[typeof(Guid)] = s => Guid.Parse(s),
			[typeof(Version)] = s => Version.Parse(s),
			[typeof(Uri)] = s => new Uri(s, UriKind.RelativeOrAbsolute),
			[typeof(CultureInfo)] = s => CultureInfo.GetCultureInfo(s),
			[typeof(byte[])] = s => Convert.FromBase64String(s),
		};

		static readonly Dictionary<string, Type> _byName = new Dictionary<string, Type>();

		static BasicTypes()
		{
			foreach (var type in _parsers.Keys)
			{
				// Keys are Type.ToString() names such as System.Int32 or System.Byte[], the same
				// form Helper uses as registration keys.
				_byName[type.ToString()] = type;
			}
		}

		public static IEnumerable<Type> Types => _parsers.Keys;

		/// <summary>
		/// A CultureInfo subclass counts as basic because TryParse maps it to the CultureInfo
		/// parser.
		/// </summary>
		public static bool IsBasic(Type type) => type.IsEnum || _parsers.ContainsKey(type) || typeof(CultureInfo).IsAssignableFrom(type);

		public static string ToText(object value)
		{
			switch (value)
			{
				case string s:
					return s;
				case bool b:
					return b ? "true" : "false";
				// The "R" format keeps every digit needed, so parsing the text gives back the same
				// double.
				case double d:
					return d.ToString("R", CultureInfo.InvariantCulture);
				case float f:
					return f.ToString("R", CultureInfo.InvariantCulture);
				case DateTime dt:
					return dt.ToString("O", CultureInfo.InvariantCulture);
				case DateTimeOffset dto:
					return dto.ToString("O", CultureInfo.InvariantCulture);
				case TimeSpan ts:
					return ts.ToString("c", CultureInfo.InvariantCulture);
				case byte[] bytes:
					return Convert.ToBase64String(bytes);
				case CultureInfo culture:
					return culture.Name;
				case Uri uri:
					return uri.OriginalString;
				// Enums give their names here, which Enum.Parse reads back. Integers and decimal
				// use the invariant culture with the default format.
				case IFormattable formattable:
					return formattable.ToString(null, CultureInfo.InvariantCulture);
				default:
					return value.ToString();
			}
		}

		public static bool TryParse(Type type, string text, out object value)
		{
			if (type.IsEnum)
			{
				// Enum.Parse is case sensitive and throws on an unknown name, so false means only
				// that the type has no parser.
				value = Enum.Parse(type, text);
				return true;
			}
			if (typeof(CultureInfo).IsAssignableFrom(type))
			{
				type = typeof(CultureInfo);
			}
			if (_parsers.TryGetValue(type, out var parser))
			{
				value = parser(text);
				return true;
			}
			value = null;
			return false;
		}

		public static Type FromName(string name)
		{
			// A null name, as from an element without a type attribute, gives null instead of an
			// exception from the lookup.
			return name != null && _byName.TryGetValue(name, out var type) ? type : null;
		}
	}
}

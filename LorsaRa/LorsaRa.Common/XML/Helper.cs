using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using LorsaRa.Common.Collections;

namespace LorsaRa.Common.XML
{
	/// <summary>
	/// Registration of the activators, parsers, serializators and value writers of common types.
	/// </summary>
	public static class Helper
	{
		#region Conversion

		/// <summary>
		/// <paramref name="value"/> as a T: the value itself, or converted between numbers, enums
		/// and collections.
		/// </summary>
		public static bool TryConvert<T>(object value, out T result)
		{
			if (value is T typed)
			{
				result = typed;
				return true;
			}
			result = default;
			if (value == null)
			{
				return !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) != null;
			}
			if (TryConvert(value, typeof(T), out object converted))
			{
				result = (T)converted;
				return true;
			}
			return false;
		}

		static bool TryConvert(object value, Type type, out object result)
		{
			result = null;
			if (type.IsInstanceOfType(value))
			{
				result = value;
				return true;
			}
			type = Nullable.GetUnderlyingType(type) ?? type;
			try
			{
				if (type.IsEnum)
				{
					result = value is string text ? Enum.Parse(type, text) : Enum.ToObject(type, value);
					return true;
				}
				if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !(value is string && type != typeof(string) && !type.IsPrimitive && type != typeof(decimal)))
				{
					result = System.Convert.ChangeType(value is Enum ? System.Convert.ToInt64(value, CultureInfo.InvariantCulture) : value, type, CultureInfo.InvariantCulture);
					return true;
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
			{
				return false;
			}
			if (type.IsArray && value is IEnumerable items && !(value is string))
			{
				var elementType = type.GetElementType();
				var list = items.Cast<object>().ToList();
				var array = Array.CreateInstance(elementType, list.Count);
				for (int i = 0; i < list.Count; i++)
				{
					if (!TryConvert(list[i], elementType, out object item) && list[i] != null)
					{
						return false;
					}
					array.SetValue(item, i);
				}
				result = array;
				return true;
			}
			return false;
		}

		/// <summary>
		/// <paramref name="value"/> as a T; a value that is not one is noted in the reader's
		/// exceptions and gives the default of T.
		/// </summary>
		public static T Convert<T>(object value, IReader reader)
		{
			if (TryConvert(value, out T result))
			{
				return result;
			}
			reader?.Exceptions.Add(new Reader.DeserializationException($"A value of type {value?.GetType()} is not a {typeof(T)}."));
			return default;
		}

		/// <summary>
		/// Parses a number written in <paramref name="culture"/>, or in the invariant culture.
		/// </summary>
		public static double ParseDouble(string text, CultureInfo culture)
		{
			if (double.TryParse(text, NumberStyles.Float, culture ?? CultureInfo.InvariantCulture, out double value))
			{
				return value;
			}
			return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		#endregion

		#region Value writers and parsers

		/// <summary>
		/// Writes a value as its <see cref="object.ToString"/>.
		/// </summary>
		public static readonly IXmlWriter ToStringWriter = new DelegateXmlWriter<object>((item, writer, xmlWriter) => xmlWriter.WriteString(item.ToString()));

		public static void AddEnumParser<T>(this IDictionary<string, IXmlParser> parsers)
			where T : struct, Enum
		{
			parsers[typeof(T).ToString()] = new DelegateXmlParser((reader, xmlReader) => Enum.Parse<T>(xmlReader.ReadElementContentAsString()));
		}

		/// <summary>
		/// Writes the values of <typeparamref name="T"/> by name. The applications call it for the
		/// types of their user settings; a type that is no enum (a contact, an address) writes
		/// itself through its <see cref="ISerializable"/> and needs no value writer.
		/// </summary>
		public static void AddEnumXmlWriter<T>(this IWriter writer)
		{
			if (typeof(T).IsEnum)
				writer.XmlWriters[typeof(T)] = ToStringWriter;
		}

		#endregion

		#region Activators

		public static IObjectActivator CreateListActivator<T>() => new ListActivator<T>();

		public static void AddListActivator<T>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(List<T>).ToString()] = new ListActivator<T>();
		}

		public static void AddArrayActivator<T>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(T[]).ToString()] = new ArrayActivator<T>();
		}

		public static void AddNotifyChangeListActivator<T>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(NotifyChangeList<T>).ToString()] = new NotifyChangeList<T>.Activator();
		}

		public static void AddNotifyChangeListWithCurrentActivator<T>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(NotifyChangeListWithCurrent<T>).ToString()] = new NotifyChangeListWithCurrent<T>.Activator();
		}

		public static void AddDictionaryActivator<TKey, TValue>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(Dictionary<TKey, TValue>).ToString()] = new DictionaryActivator<TKey, TValue>();
		}

		public static void AddKeyValuePairActivator<TKey, TValue>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(KeyValuePair<TKey, TValue>).ToString()] = new KeyValuePairActivator<TKey, TValue>();
		}

		public static void AddTupleActivator<T1, T2>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(Tuple<T1, T2>).ToString()] = new TupleActivator(typeof(T1), typeof(T2));
		}

		public static void AddTupleActivator<T1, T2, T3>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(Tuple<T1, T2, T3>).ToString()] = new TupleActivator(typeof(T1), typeof(T2), typeof(T3));
		}

		public static void AddTupleActivator<T1, T2, T3, T4>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(Tuple<T1, T2, T3, T4>).ToString()] = new TupleActivator(typeof(T1), typeof(T2), typeof(T3), typeof(T4));
		}

		/// <summary>
		/// Reads lists of T stored as binary content of <paramref name="stride"/> bytes an item.
		/// </summary>
		public static void AddBinaryListActivator<T>(this IDictionary<string, IObjectActivator> activators, Func<byte[], int, T> parse, int stride)
		{
			activators[typeof(List<T>).ToString()] = new BinaryArrayActivator<T>((count, data) => new List<T>(count), parse, stride);
		}

		/// <summary>
		/// Reads arrays of T stored as binary content of <paramref name="stride"/> bytes an item.
		/// </summary>
		public static void AddBinaryArrayActivator<T>(this IDictionary<string, IObjectActivator> activators, Func<byte[], int, T> parse, int stride)
		{
			activators[typeof(T[]).ToString()] = new BinaryArrayActivator<T>(parse, stride);
		}

		public static void AddChannelListActivator<T, K>(this IDictionary<string, IObjectActivator> activators)
		{
			activators[typeof(ChannelList<T, K>).ToString()] = new ChannelListActivator<T, K>();
		}

		/// <summary>
		/// Reads channel lists whose items are stored as binary content of <paramref name="stride"/>
		/// bytes an item.
		/// </summary>
		public static void AddBinnaryChannelListActivator<T, K>(this IDictionary<string, IObjectActivator> activators, Func<byte[], int, T> parse, int stride)
		{
			activators[typeof(ChannelList<T, K>).ToString()] = new ChannelListActivator<T, K>(parse, stride);
		}

		/// <summary>
		/// Reads channel lists whose items are lists of ints of different lengths stored as binary
		/// content; <paramref name="create"/> makes an item of the given number of ints at an offset.
		/// </summary>
		public static void AddBinnaryUnalignedChannelListActivator<T, K>(this IDictionary<string, IObjectActivator> activators, Func<byte[], int, int, T> create)
		{
			activators[typeof(ChannelList<T, K>).ToString()] = new ChannelListActivator<T, K>(create);
		}

		public static void AddBinaryIntListActivator(this IDictionary<string, IObjectActivator> activators)
		{
			activators.AddBinaryListActivator(ByteConversionHelper.ToInt, 4);
		}

		#endregion

		#region Serializators

		public static void AddListSerializator<T>(this IWriter writer)
		{
			writer.Serializators[typeof(List<T>)] = ListSerializator.Instance;
		}

		public static void AddTupleSerializator<T1, T2>(this IWriter writer)
		{
			writer.Serializators[typeof(Tuple<T1, T2>)] = TupleSerializator.Instance;
		}

		public static void AddTupleSerializator<T1, T2, T3>(this IWriter writer)
		{
			writer.Serializators[typeof(Tuple<T1, T2, T3>)] = TupleSerializator.Instance;
		}

		public static void AddTupleSerializator<T1, T2, T3, T4>(this IWriter writer)
		{
			writer.Serializators[typeof(Tuple<T1, T2, T3, T4>)] = TupleSerializator.Instance;
		}

		public static void AddKeyValuePairSerializator<TKey, TValue>(this IWriter writer)
		{
			writer.Serializators[typeof(KeyValuePair<TKey, TValue>)] = new KeyValuePairSerializator<TKey, TValue>();
		}

		public static void AddDictionarySerializator<TKey, TValue>(this IWriter writer)
		{
			writer.Serializators.Remove(typeof(Dictionary<TKey, TValue>));
		}

		public static void AddNotifyChangeListWithCurrentSerializator<T>(this IWriter writer)
		{
			writer.Serializators[typeof(NotifyChangeListWithCurrent<T>)] = NotifyChangeListWithCurrent<T>.Serializator.Instance;
		}

		/// <summary>
		/// Writes lists of T as binary content of <paramref name="size"/> bytes an item.
		/// </summary>
		public static void AddBinaryListSerializator<T>(this IWriter writer, Action<T, byte[], int> write, int size)
		{
			writer.Serializators[typeof(List<T>)] = new BinaryArraySerializator<T>(write, size);
		}

		/// <summary>
		/// Writes arrays of T as binary content of <paramref name="size"/> bytes an item.
		/// </summary>
		public static void AddBinaryArraySerializator<T>(this IWriter writer, Action<T, byte[], int> write, int size)
		{
			writer.Serializators[typeof(T[])] = new BinaryArraySerializator<T>(write, size);
		}

		/// <summary>
		/// Writes channel lists with their items as binary content of <paramref name="size"/> bytes
		/// an item.
		/// </summary>
		public static void AddBinnaryChannelListSerializator<T, K>(this IWriter writer, Action<T, byte[], int> write, int size)
		{
			writer.Serializators[typeof(ChannelList<T, K>)] = new BinaryChannelListSerializator<T, K>(write, size);
		}

		public static void AddBinaryIntListSerializator(this IWriter writer)
		{
			writer.AddBinaryListSerializator<int>(FastBitConverter.GetBytes, 4);
		}

		#endregion
	}
}

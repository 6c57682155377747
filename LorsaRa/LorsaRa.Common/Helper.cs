using System;
using System.Collections.Generic;

namespace LorsaRa.Common
{
	/// <summary>
	/// Common helpers.
	/// </summary>
	public static partial class Helper
	{
		/// <summary>
		/// True when <paramref name="value"/> compares with <paramref name="limit"/> as
		/// <paramref name="comparison"/> tells; <see cref="ComparisonOperators.Undefined"/> always holds.
		/// </summary>
		public static bool CompareValues<T>(T value, T limit, ComparisonOperators comparison)
			where T : IComparable<T>
		{
			int result = value.CompareTo(limit);
			switch (comparison)
			{
				case ComparisonOperators.Equal:
					return result == 0;
				case ComparisonOperators.NotEqual:
					return result != 0;
				case ComparisonOperators.Less:
					return result < 0;
				case ComparisonOperators.LessOrEqual:
					return result <= 0;
				case ComparisonOperators.Greater:
					return result > 0;
				case ComparisonOperators.GreaterOrEqual:
					return result >= 0;
				case ComparisonOperators.PositiveTolerance:
					if (result >= 0)
					{
						return true;
					}
					if (value is double v && limit is double l)
					{
						return v >= l - System.Math.Abs(l) * DoubleHelper.MoreRelaxedTolerance;
					}
					return false;
				default:
					return true;
			}
		}

		/// <summary>
		/// A clone of <paramref name="item"/>, or the item itself when it cannot be cloned; the
		/// default for null.
		/// </summary>
		public static T CloneOrDefault<T>(this T item)
		{
			if (item is ICloneable cloneable && !(item is string))
			{
				return (T)cloneable.Clone();
			}
			return item;
		}

		/// <summary>
		/// A clone of <paramref name="item"/>, or <paramref name="defaultValue"/> for null.
		/// </summary>
		public static T CloneOrDefault<T>(this T item, T defaultValue)
		{
			return item == null ? defaultValue : CloneOrDefault(item);
		}

		/// <summary>
		/// True for null and for objects that tell they stand for null.
		/// </summary>
		public static bool IsNull<T>(this T item) => TypeHelper.IsNull(item);

		public static bool IsNotNull<T>(this T item) => !TypeHelper.IsNull(item);

		public static bool NotNull<T>(this T item) => !TypeHelper.IsNull(item);

		/// <summary>
		/// A sequence holding <paramref name="item"/> alone.
		/// </summary>
		public static IEnumerable<T> ToEnumerable<T>(this T item)
		{
			yield return item;
		}

		/// <summary>
		/// <paramref name="item"/> as a <typeparamref name="T"/>, or null when it is not one.
		/// </summary>
		public static T As<T>(this object item) where T : class => item as T;

		public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);

		/// <summary>
		/// The full text of <paramref name="exception"/> for a log: type, message, stack and inner exceptions.
		/// </summary>
		public static string ToText(this Exception exception) => exception?.ToString();

		public static void Swap<T>(ref T a, ref T b)
		{
			T c = a;
			a = b;
			b = c;
		}

		/// <summary>
		/// Disposes <paramref name="item"/> and sets it to null.
		/// </summary>
		public static void DisposeAndClear<T>(ref T item)
			where T : class, IDisposable
		{
			var disposable = item;
			item = null;
			disposable?.Dispose();
		}

		/// <summary>
		/// The topmost parent of <paramref name="item"/>, the item itself when it has none.
		/// </summary>
		public static T Root<T>(this T item)
			where T : class, Collections.IParent<T>
		{
			while (item?.Parent != null)
			{
				item = item.Parent;
			}
			return item;
		}

		/// <summary>
		/// The meters of one WPF point (1/96 inch).
		/// </summary>
		public const double WPFPointToMeter = 0.0254 / 96.0;

		/// <summary>
		/// The WPF points (1/96 inch) of one meter.
		/// </summary>
		public const double MeterToWPFPoint = 96.0 / 0.0254;

		/// <summary>
		/// <paramref name="value"/> rounded to the nearest multiple of <paramref name="multiple"/>.
		/// </summary>
		public static double RoundToMultiple(double value, double multiple)
		{
			return multiple == 0 ? value : System.Math.Round(value / multiple) * multiple;
		}

		/// <summary>
		/// <paramref name="value"/> as text in <paramref name="format"/>, rounded first so that a
		/// value that rounds to zero shows no minus sign.
		/// </summary>
		public static string FormatWithRounding(this double value, string format = null, IFormatProvider provider = null)
		{
			provider ??= System.Globalization.CultureInfo.CurrentCulture;
			string text = value.ToString(format, provider);
			if (text.StartsWith("-", StringComparison.Ordinal) && double.TryParse(text, System.Globalization.NumberStyles.Float, provider, out double rounded) && rounded == 0)
			{
				text = text.Substring(1);
			}
			return text;
		}

		public static T Clamp<T>(T value, T min, T max)
			where T : IComparable<T>
		{
			if (value.CompareTo(min) < 0)
			{
				return min;
			}
			return value.CompareTo(max) > 0 ? max : value;
		}
	}
}

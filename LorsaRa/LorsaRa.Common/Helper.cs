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
		/// True for null and for objects that tell they stand for null.
		/// </summary>
		public static bool IsNull(this object item) => TypeHelper.IsNull(item);

		public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);

		public static void Swap<T>(ref T a, ref T b)
		{
			T c = a;
			a = b;
			b = c;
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

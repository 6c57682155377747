using System;
using System.Collections;

namespace LorsaRa.Common
{
	/// <summary>
	/// Argument checks that throw the framework's argument exceptions.
	/// </summary>
	public static class ValidationHelper
	{
		public static void ValidateNonNullArgument(this object argument, string argumentName)
		{
			if (TypeHelper.IsNull(argument))
			{
				throw new ArgumentNullException(argumentName);
			}
		}

		public static void ValidateNonNullOrEmptyArgument(string argument, string argumentName)
		{
			if (argument == null)
			{
				throw new ArgumentNullException(argumentName);
			}

			if (argument.Length == 0)
			{
				throw new ArgumentException("The argument must not be empty.", argumentName);
			}
		}

		public static void ValidateNonNullOrEmptyArgument<T>(LorsaRa.Common.Collections.IMultiCulture<T> argument, string argumentName)
		{
			if (argument == null)
			{
				throw new ArgumentNullException(argumentName);
			}

			if (argument.Cultures != null && argument.Cultures.Length == 0)
			{
				throw new ArgumentException("The argument must not be empty.", argumentName);
			}
		}

		public static void ValidateNonNullOrEmptyArgument(IEnumerable argument, string argumentName)
		{
			if (argument == null)
			{
				throw new ArgumentNullException(argumentName);
			}

			if (!argument.GetEnumerator().MoveNext())
			{
				throw new ArgumentException("The argument must not be empty.", argumentName);
			}
		}

		/// <summary>
		/// Throws when <paramref name="argument"/> does not compare with <paramref name="limit"/> as
		/// <paramref name="comparison"/> tells.
		/// </summary>
		public static void ValidateArgument<T>(T argument, T limit, ComparisonOperators comparison, string argumentName = null)
			where T : IComparable<T>
		{
			if (!Helper.CompareValues(argument, limit, comparison))
			{
				throw new ArgumentOutOfRangeException(argumentName, argument, $"The argument must be {comparison} {limit}.");
			}
		}
	}

	/// <summary>
	/// The ways a value is compared with a limit.
	/// </summary>
	public enum ComparisonOperators
	{
		Undefined,
		Equal,
		NotEqual,
		Less,
		LessOrEqual,
		Greater,
		GreaterOrEqual,
		/// <summary>
		/// Greater than or equal to the limit, allowing a small relative shortfall.
		/// </summary>
		PositiveTolerance,

		LessThan = Less,
		LessEqual = LessOrEqual,
		LessThanOrEqual = LessOrEqual,
		GreaterThan = Greater,
		Ge = GreaterOrEqual,
		GreaterEqualTo = GreaterOrEqual,
		GreaterThanOrEqual = GreaterOrEqual,
	}

	/// <summary>
	/// Null checks that also see destroyed objects as null.
	/// </summary>
	public static class TypeHelper
	{
		/// <summary>
		/// True for null and for objects that tell they stand for null.
		/// </summary>
		public static bool IsNull(object value)
		{
			return value == null || value is DBNull;
		}

		/// <summary>
		/// True when <paramref name="item"/> is of <paramref name="type"/> or of a type derived from it.
		/// </summary>
		public static bool IsOfType(this object item, Type type)
		{
			return item != null && type != null && type.IsInstanceOfType(item);
		}
	}

	/// <summary>
	/// Comparing doubles within a tolerance.
	/// </summary>
	public static class DoubleHelper
	{
		/// <summary>
		/// The tolerance used when none is given.
		/// </summary>
		public const double Tolerance = 1e-9;

		/// <summary>
		/// A tolerance for values that went through more computation.
		/// </summary>
		public const double MoreRelaxedTolerance = 1e-6;

		public static bool Equal(this double a, double b, double tolerance = Tolerance)
		{
			if (a == b)
			{
				return true;
			}
			if (double.IsNaN(a) || double.IsNaN(b) || double.IsInfinity(a) || double.IsInfinity(b))
			{
				return false;
			}
			return System.Math.Abs(a - b) <= tolerance;
		}

		public static bool Equal0(this double a, double tolerance = Tolerance)
		{
			return Equal(a, 0.0, tolerance);
		}

		/// <summary>
		/// Like <see cref="Equal0"/>, false for NaN and the infinities.
		/// </summary>
		public static bool Equal0Safe(this double a, double tolerance = Tolerance)
		{
			return !double.IsNaN(a) && !double.IsInfinity(a) && Equal0(a, tolerance);
		}
	}
}

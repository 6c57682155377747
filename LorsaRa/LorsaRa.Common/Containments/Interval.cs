using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace LorsaRa.Common.Containments
{
	/// <summary>
	/// A set of values that can tell whether it holds a value.
	/// </summary>
	public interface IContainment<T>
	{
		bool Contains(T value);
	}

	/// <summary>
	/// A range of values from <see cref="FromValue"/> to <see cref="ToValue"/>, each end included or not.
	/// </summary>
	public interface IInterval<T> : IContainment<T>
	{
		T FromValue { get; }

		T ToValue { get; }

		bool FromIncluded { get; }

		bool ToIncluded { get; }
	}

	/// <summary>
	/// An interval whose ends can be changed.
	/// </summary>
	public interface IIntervalWritable<T> : IInterval<T>, INotifyPropertyChanged
	{
		new T FromValue { get; set; }

		new T ToValue { get; set; }
	}

	[Serializable]
	public class Interval<T> : IIntervalWritable<T>
	{
		private T _fromValue;
		private T _toValue;
		private bool _fromIncluded;
		private bool _toIncluded;

		/// <summary>
		/// The interval that holds the single value <paramref name="value"/>.
		/// </summary>
		public Interval(T value)
			: this(value, true, value, true)
		{
		}

		public Interval(T fromValue, bool fromIncluded, T toValue, bool toIncluded)
		{
			_fromValue = fromValue;
			_fromIncluded = fromIncluded;
			_toValue = toValue;
			_toIncluded = toIncluded;
		}

		/// <summary>
		/// The interval of all values of <typeparamref name="T"/>, from its least to its greatest value
		/// (the infinities of a floating-point type).
		/// </summary>
		public static Interval<T> Full
		{
			get { return new Interval<T>(Bound("NegativeInfinity", "MinValue"), true, Bound("PositiveInfinity", "MaxValue"), true); }
		}

		private static T Bound(string infinity, string limit)
		{
			var field = typeof(T).GetField(infinity) ?? typeof(T).GetField(limit);
			return field == null ? default : (T)field.GetValue(null);
		}

		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		public T FromValue
		{
			get { return _fromValue; }
			set { Set(nameof(FromValue), value, ref _fromValue); }
		}

		public T ToValue
		{
			get { return _toValue; }
			set { Set(nameof(ToValue), value, ref _toValue); }
		}

		public bool FromIncluded
		{
			get { return _fromIncluded; }
			set { Set(nameof(FromIncluded), value, ref _fromIncluded); }
		}

		public bool ToIncluded
		{
			get { return _toIncluded; }
			set { Set(nameof(ToIncluded), value, ref _toIncluded); }
		}

		public bool Contains(T value)
		{
			int from = Comparer<T>.Default.Compare(value, _fromValue);
			int to = Comparer<T>.Default.Compare(value, _toValue);
			return (from > 0 || from == 0 && _fromIncluded) && (to < 0 || to == 0 && _toIncluded);
		}

		private void Set<V>(string propertyName, V value, ref V field)
		{
			if (!Equals(field, value))
			{
				field = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}{1}, {2}{3}", _fromIncluded ? "[" : "(", _fromValue, _toValue, _toIncluded ? "]" : ")");
		}
	}

	[Serializable]
	public class DoubleInterval : Interval<double>
	{
		public DoubleInterval(double fromValue, bool fromIncluded, double toValue, bool toIncluded)
			: base(fromValue, fromIncluded, toValue, toIncluded)
		{
		}
	}

	/// <summary>
	/// An interval of the time of day in seconds from midnight.
	/// </summary>
	[Serializable]
	public class TimeInterval : Interval<double>
	{
		public TimeInterval(double fromValue, bool fromIncluded, double toValue, bool toIncluded)
			: base(fromValue, fromIncluded, toValue, toIncluded)
		{
		}
	}
}

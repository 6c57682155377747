using System;
using System.Linq.Expressions;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// Two points: a segment from <see cref="Point1"/> to <see cref="Point2"/>.
	/// </summary>
	[Serializable]
	public struct PointTuple<V>
	{
		// The difference of two points through the vector type's own subtraction operator.
		private static readonly Lazy<Func<V, V, V>> _subtract = new Lazy<Func<V, V, V>>(() =>
		{
			var a = Expression.Parameter(typeof(V));
			var b = Expression.Parameter(typeof(V));
			return Expression.Lambda<Func<V, V, V>>(Expression.Subtract(a, b), a, b).Compile();
		});

		public PointTuple(V point1, V point2)
		{
			Point1 = point1;
			Point2 = point2;
		}

		public V Point1 { get; set; }

		public V Point2 { get; set; }

		/// <summary>
		/// The vector from the first point to the second.
		/// </summary>
		public V Direction
		{
			get { return _subtract.Value(Point2, Point1); }
		}

		public override string ToString()
		{
			return Point1 + " - " + Point2;
		}
	}
}

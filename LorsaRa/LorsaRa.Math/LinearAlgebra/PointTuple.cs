using System;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// Two points: a segment from <see cref="Point1"/> to <see cref="Point2"/>.
	/// </summary>
	[Serializable]
	public struct PointTuple<V>
		where V : struct, IVector<V, double>
	{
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
			get { return Point2 - Point1; }
		}

		public override string ToString()
		{
			return Point1 + " - " + Point2;
		}
	}
}

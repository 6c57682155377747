using System.Collections.Generic;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// Compares vectors component by component within a tolerance. Such an equality is not
	/// transitive, so all vectors share one hash code: use the comparer for searches in lists, not
	/// as the key comparer of a hashed collection.
	/// </summary>
	public class VectorEqualityComparer<V> : IEqualityComparer<V>
		where V : struct, IVector<V, double>
	{
		public static readonly VectorEqualityComparer<V> Comparer1E6Instance = new VectorEqualityComparer<V>(1e-6);

		public VectorEqualityComparer(double tolerance)
		{
			Tolerance = tolerance;
		}

		public double Tolerance { get; }

		public bool Equals(V x, V y)
		{
			return x.VectorEqual(y, Tolerance);
		}

		public int GetHashCode(V obj)
		{
			return 0;
		}
	}
}

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A vector of a fixed dimension with components of type <typeparamref name="T"/>.
	/// </summary>
	public interface IVector<V, T> : System.IEquatable<V>, System.Numerics.ISubtractionOperators<V, V, V>
		where V : struct, IVector<V, T>
	{
		bool IsZero { get; }

		bool IsNaN();

		/// <summary>
		/// True when every component differs from the other's by at most <paramref name="tolerance"/>.
		/// </summary>
		bool VectorEqual(V other, double tolerance);

		/// <summary>
		/// The angle to <paramref name="other"/> in radians, 0 to π.
		/// </summary>
		double Angle(V other);
	}
}

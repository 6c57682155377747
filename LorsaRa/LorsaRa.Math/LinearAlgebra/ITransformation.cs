using System.Collections.Generic;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A transformation of points and vectors of type <typeparamref name="V"/>.
	/// <para>
	/// <c>a.Append(b)</c> applies <c>a</c> first and then <c>b</c>; <c>a.Prepend(b)</c> applies <c>b</c> first.
	/// A node's global transformation is its own transformation appended by its parent's. The methods
	/// never change the instance they are called on; <see cref="System.ICloneable.Clone"/> gives an equal copy.
	/// </para>
	/// </summary>
	public interface ITransformation<V, T> : System.ICloneable
	{
		bool IsIdentity { get; }

		ITransformation<V, T> Inverse { get; }

		ITransformation<V, T> Append(ITransformation<V, T> transformation);

		ITransformation<V, T> Prepend(ITransformation<V, T> transformation);

		V TransformPoint(V point);

		void TransformPoint(ref V point);

		V TransformVector(V vector);

		void TransformVector(ref V vector);

		/// <summary>
		/// Transforms a line given by a point on it and its direction.
		/// </summary>
		void TransformLine(ref V position, ref V direction);

		void TransformPoints(IList<V> points);
	}
}

/*
 * Gives the generic geometry code arithmetic for its vector type V. Instance is built once per
 * closed generic type by Create, which picks Space3 for Vector3 and Space2 for Vector2. Any other
 * V throws in the static initializer, so it surfaces as a TypeInitializationException on first
 * use. Min, Max and Distance are written once on top of the abstract Get, Set, Subtract and Dot
 * members.
 */
using System;

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
	/// <summary>
	/// The arithmetic of the vector types the generic geometry is made with (Vector2, Vector3).
	/// </summary>
	internal abstract class VectorSpace<V>
	{
		public static readonly VectorSpace<V> Instance = Create();

		static VectorSpace<V> Create()
		{
			if (typeof(V) == typeof(Vector3))
			{
				return (VectorSpace<V>)(object)new Space3();
			}
			if (typeof(V) == typeof(Vector2))
			{
				return (VectorSpace<V>)(object)new Space2();
			}
			throw new NotSupportedException("No vector arithmetic for " + typeof(V).Name + ".");
		}

		public abstract int Dimension { get; }

		public abstract V Zero { get; }

		public abstract V NaN { get; }

		public abstract V Filled(double value);

		public abstract double Get(V v, int index);

		public abstract V Set(V v, int index, double value);

		public abstract V Add(V a, V b);

		public abstract V Subtract(V a, V b);

		public abstract V Scale(V a, double factor);

		public abstract double Dot(V a, V b);

		public abstract bool IsNaN(V a);

		/// <summary>
		/// Starts from a and takes b's coordinate on each axis where it is smaller, so
		/// Min((1,5),(3,2)) gives (1,2). Growing a bounding box relies on this axis-by-axis rule.
		/// </summary>
		public V Min(V a, V b)
		{
			V result = a;
			for (int i = 0; i < Dimension; i++)
			{
				if (Get(b, i) < Get(a, i))
				{
					result = Set(result, i, Get(b, i));
				}
			}
			return result;
		}

		/// <summary>
		/// Works like Min, axis by axis, so Max((1,5),(3,2)) gives (3,5).
		/// </summary>
		public V Max(V a, V b)
		{
			V result = a;
			for (int i = 0; i < Dimension; i++)
			{
				if (Get(b, i) > Get(a, i))
				{
					result = Set(result, i, Get(b, i));
				}
			}
			return result;
		}

		/// <summary>
		/// The Euclidean length of a − b, taken as the square root of its dot product with itself.
		/// </summary>
		public double Distance(V a, V b)
		{
			V d = Subtract(a, b);
			return System.Math.Sqrt(Dot(d, d));
		}

		sealed class Space3 : VectorSpace<Vector3>
		{
			public override int Dimension => 3;
			public override Vector3 Zero => Vector3.Zero;
			public override Vector3 NaN => Vector3.NaN;
			public override Vector3 Filled(double value) => new Vector3(value);
			public override double Get(Vector3 v, int index) => v[index];
			public override Vector3 Set(Vector3 v, int index, double value)
			{
				// Any index other than 0 or 1 writes the third coordinate.
				switch (index)
				{
					case 0: v.X1 = value; break;
					case 1: v.X2 = value; break;
					default: v.X3 = value; break;
				}
				return v;
			}
			public override Vector3 Add(Vector3 a, Vector3 b) => a + b;
			public override Vector3 Subtract(Vector3 a, Vector3 b) => a - b;
			public override Vector3 Scale(Vector3 a, double factor) => a * factor;
			public override double Dot(Vector3 a, Vector3 b) => a.DotProduct(b);
			public override bool IsNaN(Vector3 a) => a.IsNaN();
		}

		sealed class Space2 : VectorSpace<Vector2>
		{
			public override int Dimension => 2;
			public override Vector2 Zero => Vector2.Zero;
			public override Vector2 NaN => new Vector2(double.NaN, double.NaN);
			public override Vector2 Filled(double value) => new Vector2(value, value);
			/// <summary>
			/// Any index other than 0 reads the second coordinate.
			/// </summary>
			public override double Get(Vector2 v, int index) => index == 0 ? v.X1 : v.X2;
			public override Vector2 Set(Vector2 v, int index, double value)
			{
				// As in Get, any index other than 0 writes the second coordinate.
				if (index == 0)
				{
					v.X1 = value;
				}
				else
				{
					v.X2 = value;
				}
				return v;
			}
			public override Vector2 Add(Vector2 a, Vector2 b) => a + b;
			public override Vector2 Subtract(Vector2 a, Vector2 b) => a - b;
			public override Vector2 Scale(Vector2 a, double factor) => a * factor;
			public override double Dot(Vector2 a, Vector2 b) => a.DotProduct(b);
			public override bool IsNaN(Vector2 a) => a.IsNaN();
		}
	}
}

using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Scene.Nodes.Factories
{
	/// <summary>
	/// The vector arithmetic the layouts need, for the points of the plane and of the space.
	/// </summary>
	internal static class VectorOps
	{
		/// <summary>
		/// <paramref name="a"/> times <paramref name="x"/> plus <paramref name="b"/> times
		/// <paramref name="y"/>.
		/// </summary>
		public static V Combine<V>(V a, double x, V b, double y)
		{
			switch (a)
			{
				case Vector3 a3:
					return (V)(object)(a3 * x + (Vector3)(object)b * y);
				case Vector2 a2:
					return (V)(object)(a2 * x + (Vector2)(object)b * y);
				default:
					throw new System.NotSupportedException(typeof(V).Name);
			}
		}

		public static double Distance<V>(V a, V b)
		{
			switch (a)
			{
				case Vector3 a3:
					return a3.Distance((Vector3)(object)b);
				case Vector2 a2:
					return (a2 - (Vector2)(object)b).Norm;
				default:
					throw new System.NotSupportedException(typeof(V).Name);
			}
		}

		/// <summary>
		/// The point in the plane X1, X3 (of the space) or X1, X2 (of the plane).
		/// </summary>
		public static V InPlane<V>(double x, double y)
		{
			if (typeof(V) == typeof(Vector3))
			{
				return (V)(object)new Vector3(x, 0, y);
			}
			return (V)(object)new Vector2(x, y);
		}
	}
}

using System;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Modelling
{
	/// <summary>
	/// What the scene needs of the vectors of its space: the plane and the space are supported.
	/// </summary>
	internal static class Spaces
	{
		public static V NaN<V>()
		{
			if (typeof(V) == typeof(Vector3))
			{
				return (V)(object)Vector3.NaN;
			}
			if (typeof(V) == typeof(Vector2))
			{
				return (V)(object)new Vector2(double.NaN, double.NaN);
			}
			throw new NotSupportedException($"Scenes of {typeof(V)} are not supported.");
		}

		/// <summary>
		/// Lets a geometry grow a box that may be empty: NaN corners (the empty box of the scene)
		/// become the corners of an inverted box, which any point grows.
		/// </summary>
		public static bool BeginGrow<V>(ref V minCorner, ref V maxCorner)
		{
			if (!IsNaN(minCorner))
			{
				return false;
			}
			if (typeof(V) == typeof(Vector3))
			{
				minCorner = (V)(object)new Vector3(double.MaxValue, double.MaxValue, double.MaxValue);
				maxCorner = (V)(object)new Vector3(double.MinValue, double.MinValue, double.MinValue);
			}
			else
			{
				minCorner = (V)(object)new Vector2(double.MaxValue, double.MaxValue);
				maxCorner = (V)(object)new Vector2(double.MinValue, double.MinValue);
			}
			return true;
		}

		/// <summary>
		/// Turns an inverted box that nothing grew back into NaN corners.
		/// </summary>
		public static void EndGrow<V>(ref V minCorner, ref V maxCorner, bool begun)
		{
			if (!begun)
			{
				return;
			}
			bool empty = minCorner is Vector3 min3 ? min3.X1 > ((Vector3)(object)maxCorner).X1 : ((Vector2)(object)minCorner).X1 > ((Vector2)(object)maxCorner).X1;
			if (empty)
			{
				minCorner = NaN<V>();
				maxCorner = minCorner;
			}
		}

		public static bool IsNaN<V>(V vector)
		{
			switch (vector)
			{
				case Vector3 v3:
					return v3.IsNaN();
				case Vector2 v2:
					return v2.IsNaN();
				default:
					return false;
			}
		}

		public static IBoundingBox<V> CreateBoundingBox<V>(V minCorner, V maxCorner)
		{
			if (minCorner is Vector3 min3 && maxCorner is Vector3 max3)
			{
				return (IBoundingBox<V>)new LorsaRa.Math.LinearAlgebra.Geometry.D3.BoundingBox { MinCorner = min3, MaxCorner = max3 };
			}
			return new BoundingBox<V> { MinCorner = minCorner, MaxCorner = maxCorner };
		}
	
		/// <summary>
		/// Grows the corners by the box from <paramref name="min"/> to <paramref name="max"/>
		/// transformed by <paramref name="transformation"/>.
		/// </summary>
		public static void GrowBox<V>(ref V minCorner, ref V maxCorner, V min, V max, ITransformation<V, double> transformation)
		{
			if (minCorner is Vector3 && min is Vector3 a3 && max is Vector3 b3)
			{
				var lo = (Vector3)(object)minCorner;
				var hi = (Vector3)(object)maxCorner;
				for (int i = 0; i < 8; i++)
				{
					var corner = new Vector3((i & 1) == 0 ? a3.X1 : b3.X1, (i & 2) == 0 ? a3.X2 : b3.X2, (i & 4) == 0 ? a3.X3 : b3.X3);
					if (transformation is ITransformation<Vector3, double> t3)
					{
						corner = t3.TransformPoint(corner);
					}
					Grow(ref lo, ref hi, corner);
				}
				minCorner = (V)(object)lo;
				maxCorner = (V)(object)hi;
			}
			else if (minCorner is Vector2 && min is Vector2 a2 && max is Vector2 b2)
			{
				var lo = (Vector2)(object)minCorner;
				var hi = (Vector2)(object)maxCorner;
				for (int i = 0; i < 4; i++)
				{
					var corner = new Vector2((i & 1) == 0 ? a2.X1 : b2.X1, (i & 2) == 0 ? a2.X2 : b2.X2);
					if (transformation is ITransformation<Vector2, double> t2)
					{
						corner = t2.TransformPoint(corner);
					}
					lo = lo.IsNaN() ? corner : new Vector2(System.Math.Min(lo.X1, corner.X1), System.Math.Min(lo.X2, corner.X2));
					hi = hi.IsNaN() ? corner : new Vector2(System.Math.Max(hi.X1, corner.X1), System.Math.Max(hi.X2, corner.X2));
				}
				minCorner = (V)(object)lo;
				maxCorner = (V)(object)hi;
			}
		}

		static void Grow(ref Vector3 lo, ref Vector3 hi, Vector3 point)
		{
			if (lo.IsNaN())
			{
				lo = point;
				hi = point;
				return;
			}
			Vector3.Min(ref lo, point);
			Vector3.Max(ref hi, point);
		}

		/// <summary>
		/// The corners of a text box of <paramref name="size"/> in the plane of the first two axes,
		/// placed so that the point <paramref name="anchor"/> names lies at the origin.
		/// </summary>
		public static void GetTextCorners<V>(Size2 size, RelativePositions anchor, out V min, out V max)
		{
			double fx, fy;
			switch (anchor)
			{
				case RelativePositions.Top:
				case RelativePositions.TopCenter:
				case RelativePositions.North:
					fx = 0.5; fy = 1.0; break;
				case RelativePositions.Bottom:
				case RelativePositions.BottomCenter:
				case RelativePositions.South:
					fx = 0.5; fy = 0.0; break;
				case RelativePositions.Left:
				case RelativePositions.West:
					fx = 0.0; fy = 0.5; break;
				case RelativePositions.Right:
				case RelativePositions.East:
					fx = 1.0; fy = 0.5; break;
				case RelativePositions.LeftTop:
					fx = 0.0; fy = 1.0; break;
				case RelativePositions.RightTop:
					fx = 1.0; fy = 1.0; break;
				case RelativePositions.LeftBottom:
					fx = 0.0; fy = 0.0; break;
				case RelativePositions.RightBottom:
					fx = 1.0; fy = 0.0; break;
				default:
					fx = 0.5; fy = 0.5; break;
			}
			double x0 = -fx * size.Width, x1 = (1.0 - fx) * size.Width;
			double y0 = -fy * size.Height, y1 = (1.0 - fy) * size.Height;
			if (typeof(V) == typeof(Vector3))
			{
				min = (V)(object)new Vector3(x0, y0, 0.0);
				max = (V)(object)new Vector3(x1, y1, 0.0);
			}
			else
			{
				min = (V)(object)new Vector2(x0, y0);
				max = (V)(object)new Vector2(x1, y1);
			}
		}
	}
}

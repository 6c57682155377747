using System;
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// Going between the viewport of a view and the space of its scene.
	/// </summary>
	public static partial class Helper
	{
		/// <summary>
		/// The ray through the point <paramref name="position"/> of the viewport: from its point on
		/// the near plane, along the view, unit long.
		/// </summary>
		public static void RayFromViewportToWorld(ITransformation<Vector3, double> viewportToWorld, Vector2 position, out Vector3 point, out Vector3 direction)
		{
			point = viewportToWorld.TransformPoint(new Vector3(position.X1, position.X2, 0.0));
			var far = viewportToWorld.TransformPoint(new Vector3(position.X1, position.X2, 1.0));
			direction = (far - point).Normalized;
		}

		/// <summary>
		/// Makes <paramref name="frustum"/> (created when null) the part of the scene seen through
		/// the square of the viewport around <paramref name="center"/> reaching
		/// <paramref name="halfSize"/> to each side, between the near and the far plane.
		/// </summary>
		public static void SetupFrustum(ITransformation<Vector3, double> viewportToWorld, Vector2 center, double halfSize, ref Frustum frustum)
		{
			var square = new[]
			{
				new Vector2(center.X1 - halfSize, center.X2 - halfSize),
				new Vector2(center.X1 + halfSize, center.X2 - halfSize),
				new Vector2(center.X1 + halfSize, center.X2 + halfSize),
				new Vector2(center.X1 - halfSize, center.X2 + halfSize),
			};
			var near = new List<Vector3>(4);
			var far = new List<Vector3>(4);
			foreach (var corner in square)
			{
				near.Add(viewportToWorld.TransformPoint(new Vector3(corner.X1, corner.X2, 0.0)));
				far.Add(viewportToWorld.TransformPoint(new Vector3(corner.X1, corner.X2, 1.0)));
			}
			var inside = (LorsaRa.Math.LinearAlgebra.Helper.Average(near) + LorsaRa.Math.LinearAlgebra.Helper.Average(far)) / 2.0;
			frustum ??= new Frustum();
			frustum.Clear();
			AddPlane(frustum, near[0], near[1], near[2], inside);
			AddPlane(frustum, far[0], far[1], far[2], inside);
			for (int i = 0; i < 4; i++)
			{
				AddPlane(frustum, near[i], near[(i + 1) % 4], far[i], inside);
			}
		}

		/// <summary>
		/// Adds the plane through three points, facing <paramref name="inside"/>.
		/// </summary>
		static void AddPlane(Frustum frustum, Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
		{
			var normal = (b - a).CrossProduct(c - a);
			if (normal.IsZero)
			{
				return;
			}
			normal = normal.Normalized;
			if (normal.DotProduct(inside - a) < 0.0)
			{
				normal = normal.Negated;
			}
			frustum.AddPlane(normal, -normal.DotProduct(a));
		}
	}
}

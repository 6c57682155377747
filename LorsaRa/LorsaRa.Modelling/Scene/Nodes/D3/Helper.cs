using System;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Modelling.Scene.Nodes.D3
{
	/// <summary>
	/// The planes of the planar nodes of the space.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The unit normal of the plane of the node's geometry in the space of the root; NaN when
		/// the node shows no planar geometry.
		/// </summary>
		public static Vector3 WorldSpacePlaneNormal(this ISceneNode<Vector3> node)
		{
			return WorldSpacePlaneData(node)?.Item1 ?? Vector3.NaN;
		}

		/// <summary>
		/// The plane of the node's geometry in the space of the root: its unit normal and D of
		/// <c>normal · p + D = 0</c>; null when the node shows no planar geometry.
		/// </summary>
		public static Tuple<Vector3, double> WorldSpacePlaneData(this ISceneNode<Vector3> node)
		{
			if (!((node as IGeometryNode<Vector3>)?.Geometry is IPlanarGeometry planar))
			{
				return null;
			}
			var normal = planar.PlaneNormal;
			if (normal.IsNaN())
			{
				return null;
			}
			var point = normal * -planar.PlaneD;
			var matrix = node.GlobalTransformation.ToMatrixD3();
			// Normals go by the transposed inverse, so that they stay across scaled planes.
			var inverse = matrix.Inverse;
			var worldNormal = new Vector3(
				inverse.M11 * normal.X1 + inverse.M12 * normal.X2 + inverse.M13 * normal.X3,
				inverse.M21 * normal.X1 + inverse.M22 * normal.X2 + inverse.M23 * normal.X3,
				inverse.M31 * normal.X1 + inverse.M32 * normal.X2 + inverse.M33 * normal.X3).Normalized;
			var worldPoint = matrix.TransformPoint(point);
			return Tuple.Create(worldNormal, -worldNormal.DotProduct(worldPoint));
		}
	}
}

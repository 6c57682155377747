using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene.D3
{
	/// <summary>
	/// The manager of a scene of the space.
	/// </summary>
	public class SceneManager : SceneManager<Vector3>
	{
		const double Tolerance = 1e-6;

		protected override BoundingVolumeHierarchy<ISceneNode<Vector3>, Vector3> CreateBoundingVolumeHierarchy(IList<ISceneNode<Vector3>> nodes, IList<PointTuple<Vector3>> boxes)
		{
			return new LorsaRa.Math.LinearAlgebra.Geometry.D3.BoundingVolumeHierarchy<ISceneNode<Vector3>>(nodes, boxes);
		}

		/// <summary>
		/// Adds to the root the lines the cursor snaps to in the plane <c>normal · p + d = 0</c>:
		/// across the plane, one line along each edge of the box of every node of the scene for
		/// which <paramref name="predicate"/> holds, reaching over the boxes of all of them.
		/// </summary>
		public void GenerateSnapLines(CurveMaterial<Vector3> material, Predicate<ISceneNode<Vector3>> predicate, Vector3 normal, double d)
		{
			if (Scene == null || normal.IsNaN() || normal.IsZero)
			{
				return;
			}
			normal = normal.Normalized;
			// The axes of the plane: horizontal ones in a wall, the ground axes in a floor.
			var u = normal.CrossProduct(Vector3.E2);
			u = u.Norm < Tolerance ? Vector3.E1 : u.Normalized;
			var v = normal.CrossProduct(u).Normalized;
			var origin = normal * -d;

			var us = new List<double>();
			var vs = new List<double>();
			double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
			foreach (var node in Nodes.Helper.ThisAndAllChildren(Scene))
			{
				if (!predicate(node))
				{
					continue;
				}
				var box = node.GetGlobalBoundingBoxOfThisNode();
				if (box == null)
				{
					continue;
				}
				double nodeMinU = double.MaxValue, nodeMaxU = double.MinValue, nodeMinV = double.MaxValue, nodeMaxV = double.MinValue;
				foreach (var corner in box.Corners)
				{
					var p = corner - origin;
					double cu = p.DotProduct(u), cv = p.DotProduct(v);
					nodeMinU = System.Math.Min(nodeMinU, cu);
					nodeMaxU = System.Math.Max(nodeMaxU, cu);
					nodeMinV = System.Math.Min(nodeMinV, cv);
					nodeMaxV = System.Math.Max(nodeMaxV, cv);
				}
				AddDistinct(us, nodeMinU);
				AddDistinct(us, nodeMaxU);
				AddDistinct(vs, nodeMinV);
				AddDistinct(vs, nodeMaxV);
				minU = System.Math.Min(minU, nodeMinU);
				maxU = System.Math.Max(maxU, nodeMaxU);
				minV = System.Math.Min(minV, nodeMinV);
				maxV = System.Math.Max(maxV, nodeMaxV);
			}
			if (us.Count == 0)
			{
				return;
			}
			// The lines reach past the outermost boxes by their size.
			double marginU = System.Math.Max(maxU - minU, 1.0), marginV = System.Math.Max(maxV - minV, 1.0);
			foreach (var cu in us)
			{
				AddSnapLine(origin + u * cu + v * (minV - marginV), origin + u * cu + v * (maxV + marginV), material);
			}
			foreach (var cv in vs)
			{
				AddSnapLine(origin + v * cv + u * (minU - marginU), origin + v * cv + u * (maxU + marginU), material);
			}
		}

		void AddSnapLine(Vector3 start, Vector3 end, CurveMaterial<Vector3> material)
		{
			var node = new Line(start, end).Node3D(material);
			node.Tag = SnapLineTag;
			node.SetIsGenerated(true);
			Root.Children.Add(node);
		}

		static void AddDistinct(List<double> values, double value)
		{
			if (!values.Any(x => System.Math.Abs(x - value) <= Tolerance))
			{
				values.Add(value);
			}
		}
	}
}

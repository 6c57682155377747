using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// Making scene nodes and reading their place in the tree.
	/// </summary>
	public static partial class Helper
	{
		/// <summary>
		/// The direction a manipulation point may be moved along; zero lets it move freely.
		/// </summary>
		public static readonly DynamicProperty ManipulationPointMoveConstraintProperty = DynamicProperty.Register<Vector3>("ManipulationPointMoveConstraint", typeof(SceneNode), Vector3.Zero);

		/// <summary>
		/// The mesh parameters of the surfaces of the nodes made without parameters of their own:
		/// curves and surfaces in 75 parts at most, of 0.1 at least.
		/// </summary>
		public static readonly SurfaceMeshParameters<Vector3> DefaultMeshParameters = new SurfaceMeshParameters<Vector3>(
			LorsaRa.Math.LinearAlgebra.Geometry.D3.SimpleMesher.FixedCount(75, 0.1), LorsaRa.Math.LinearAlgebra.Geometry.D3.SimpleMesher.FixedCount(75, 0.1), 100.0);

		#region Making nodes

		/// <summary>
		/// A node of the space showing <paramref name="geometry"/>.
		/// </summary>
		public static D3.GeometryNode<G> Node3D<G>(this G geometry, IMaterial<Vector3> material = null)
			where G : class, LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry
		{
			return new D3.GeometryNode<G>(geometry, material);
		}

		/// <summary>
		/// A node of the plane showing <paramref name="geometry"/>.
		/// </summary>
		public static GeometryNode<G, Vector2> Node2D<G>(this G geometry, IMaterial<Vector2> material = null)
			where G : class, LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry
		{
			return new GeometryNode<G, Vector2>(geometry, material);
		}

		/// <summary>
		/// A node showing <paramref name="geometry"/>, of the space of the material.
		/// </summary>
		public static GeometryNode<G, V> Node<G, V>(G geometry, IMaterial<V> material)
			where G : class, LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry
			where V : struct
		{
			if (typeof(V) == typeof(Vector3))
			{
				return (GeometryNode<G, V>)System.Activator.CreateInstance(typeof(D3.GeometryNode<>).MakeGenericType(typeof(G)), geometry, material);
			}
			return new GeometryNode<G, V>(geometry, material);
		}

		#endregion

		#region States

		/// <summary>
		/// True on nodes that a factory or another node made and keeps up to date.
		/// </summary>
		public static bool IsGenerated(this ISceneNode node)
		{
			return node?.DP.Value<bool>(SceneNode.IsGeneratedProperty) == true;
		}

		public static void SetIsGenerated(this ISceneNode node, bool value)
		{
			node.DP.SetValue(SceneNode.IsGeneratedProperty, value);
		}

		/// <summary>
		/// Marks the node as generated without notifying the change.
		/// </summary>
		public static void SetIsGeneratedFast(this ISceneNode node, bool value)
		{
			node.DP.SetValueFast(SceneNode.IsGeneratedProperty, value);
		}

		public static bool IsVisibleInStructure(this ISceneNode node)
		{
			return node.IsVisibleInStructure;
		}

		/// <summary>
		/// Sets the semantic, the kind of object the node stands for in the program.
		/// </summary>
		public static void SetSemantic(this ISceneNode node, string semantic)
		{
			var property = DynamicProperty.FromName("Semantic", node.GetType(), false) ?? DynamicProperty.Register<string>("Semantic", null, true);
			node.DP.SetValue(property, semantic);
		}

		public static Vector3 ManipulationPointMoveConstraint(ISceneNode<Vector3> node)
		{
			return node.DP.Value<Vector3>(ManipulationPointMoveConstraintProperty);
		}

		#endregion

		#region Tree

		/// <summary>
		/// The node and all its descendants, depth first.
		/// </summary>
		public static IEnumerable<ISceneNode<V>> ThisAndAllChildren<V>(this ISceneNode<V> node)
		{
			return LorsaRa.Common.Collections.Helper.ThisAndAllChildren(node);
		}

		/// <summary>
		/// All descendants of the node, depth first.
		/// </summary>
		public static IEnumerable<ISceneNode<V>> AllChildren<V>(this ISceneNode<V> node)
		{
			return LorsaRa.Common.Collections.Helper.AllChildren(node);
		}

		/// <summary>
		/// The descendants of the node for which <paramref name="predicate"/> holds, depth first.
		/// </summary>
		public static IEnumerable<ISceneNode<V>> AllChildren<V>(this ISceneNode<V> node, Predicate<ISceneNode<V>> predicate)
		{
			return AllChildren(node).Where(n => predicate(n));
		}

		/// <summary>
		/// The node and its parents up to the root.
		/// </summary>
		public static IEnumerable<ISceneNode<V>> WithParents<V>(this ISceneNode<V> node)
		{
			for (var current = node; current != null; current = current.Parent)
			{
				yield return current;
			}
		}

		/// <summary>
		/// The topmost parent of the node, the node itself when it has none.
		/// </summary>
		public static ISceneNode<V> Root<V>(this ISceneNode<V> node)
		{
			var current = node;
			while (current?.Parent != null)
			{
				current = current.Parent;
			}
			return current;
		}

		public static void RemoveFromParent<V>(this ISceneNode<V> node)
		{
			node.Parent?.Children.Remove(node);
		}

		/// <summary>
		/// The transformation from the space of <paramref name="node"/> to the space of
		/// <paramref name="ancestor"/>; null is the identity. A null ancestor stands for the root.
		/// </summary>
		public static ITransformation<V, double> Transformation<V>(this ISceneNode<V> node, ISceneNode<V> ancestor)
		{
			ITransformation<V, double> result = null;
			for (var current = node; current != null; current = current.Parent)
			{
				if (ReferenceEquals(current, ancestor))
				{
					return result;
				}
				result = result.AppendIfNotNull(current.Transformation);
			}
			// The ancestor is not above the node: the way goes through the root.
			return ancestor == null ? result : result.AppendIfNotNull(ancestor.InverseGlobalTransformation);
		}

		#endregion

		#region Bounding boxes

		/// <summary>
		/// The box of the node and its children in the node's own space.
		/// </summary>
		public static IBoundingBox<V> GetBoundingBox<V>(ISceneNode<V> node)
		{
			return GetBoundingBox(node, false, true, null);
		}

		/// <summary>
		/// The box of the node transformed by <paramref name="transformation"/>; null when it is empty.
		/// </summary>
		public static IBoundingBox<V> GetBoundingBox<V>(ISceneNode<V> node, bool onlyVisible, bool includeChildren, ITransformation<V, double> transformation)
		{
			if (node == null)
			{
				return null;
			}
			V min = Spaces.NaN<V>();
			V max = min;
			node.GrowBoundingBox(ref min, ref max, onlyVisible, includeChildren, transformation);
			return Spaces.IsNaN(min) ? null : Spaces.CreateBoundingBox(min, max);
		}

		/// <summary>
		/// The box of the node's own content, without its children, in the space of the root.
		/// </summary>
		public static IBoundingBox<V> GetGlobalBoundingBoxOfThisNode<V>(this ISceneNode<V> node)
		{
			return GetBoundingBox(node, false, false, node?.GlobalTransformation);
		}

		#endregion

		#region Sharing

		/// <summary>
		/// Lets the nodes with equal geometries share one of them.
		/// </summary>
		public static void DeduplicateGeometries<V>(IList<IGeometryNode<V>> nodes, Tolerances tolerances)
		{
			var kept = new List<IGeometry<V>>();
			foreach (var node in nodes)
			{
				var geometry = node.Geometry;
				if (geometry == null)
				{
					continue;
				}
				var same = kept.FirstOrDefault(g => ReferenceEquals(g, geometry) || (g.GetType() == geometry.GetType() && g.Equals(geometry, tolerances)));
				if (same == null)
				{
					kept.Add(geometry);
				}
				else if (!ReferenceEquals(same, geometry))
				{
					node.Geometry = same;
				}
			}
		}

		/// <summary>
		/// Lets the nodes with equal materials share one of them.
		/// </summary>
		public static void DeduplicateMaterials<V>(IList<IGeometryNode<V>> nodes)
		{
			Deduplicate(nodes, n => n.Material, (n, m) => n.Material = m);
		}

		public static void DeduplicateMaterials<V>(IList<TextNode<V>> nodes)
			where V : struct
		{
			Deduplicate(nodes, n => n.Material, (n, m) => n.Material = m);
		}

		static void Deduplicate<N, M>(IEnumerable<N> nodes, Func<N, M> get, Action<N, M> set)
			where M : class
		{
			var kept = new Dictionary<M, M>();
			foreach (var node in nodes)
			{
				var material = get(node);
				if (material == null)
				{
					continue;
				}
				if (!kept.TryGetValue(material, out M same))
				{
					kept.Add(material, material);
				}
				else if (!ReferenceEquals(same, material))
				{
					set(node, same);
				}
			}
		}

		#endregion
	}
}

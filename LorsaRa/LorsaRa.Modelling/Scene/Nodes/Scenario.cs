using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// A variant of a scene: a child of the scene holding the nodes that belong to the variant.
	/// </summary>
	public class Scenario : SceneNode<Vector3>
	{
		/// <summary>
		/// The nodes of the scenario; with <paramref name="allChildren"/> also the nodes below them,
		/// with <paramref name="onlyEnabled"/> only the enabled ones.
		/// </summary>
		public IEnumerable<ISceneNode<Vector3>> NodesOfType(bool allChildren, bool onlyEnabled)
		{
			IEnumerable<ISceneNode<Vector3>> nodes = allChildren ? this.AllChildren() : Children;
			return onlyEnabled ? nodes.Where(n => n.IsEnabledInStructure) : nodes;
		}
	}

	public static partial class Helper
	{
		/// <summary>
		/// The scenarios of <paramref name="scene"/>, in the order of its children.
		/// </summary>
		public static IList<Scenario> Scenarios(this ISceneNode<Vector3> scene)
		{
			return scene?.Children.OfType<Scenario>().ToList() ?? new List<Scenario>();
		}
	}
}

using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Modelling.Scene.Nodes
{
	public static partial class Helper
	{
		/// <summary>
		/// Adds to <paramref name="result"/> those of <paramref name="nodes"/> that are moved when
		/// they are moved together: a node below another of them moves with it and is left out.
		/// </summary>
		public static void NodesToTranslate<V>(this IEnumerable<ISceneNode<V>> nodes, IList<ISceneNode<V>> result)
		{
			if (nodes == null)
			{
				return;
			}
			var all = nodes.ToArray();
			foreach (var node in all)
			{
				if (!all.Any(other => !ReferenceEquals(other, node) && node.WithParents().Skip(1).Contains(other)))
				{
					result.Add(node);
				}
			}
		}
	}
}

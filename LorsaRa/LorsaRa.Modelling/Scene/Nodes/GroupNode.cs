/*
 * A scene node with no content of its own that only groups children. It has its own default name
 * and an activator that creates an empty group for the reader.
 */
using System.Collections.Generic;
using LorsaRa.Common.XML;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// A node that only holds other nodes together.
	/// </summary>
	public class GroupNode<V> : SceneNode<V>
		where V : struct
	{
		public GroupNode()
		{
		}

		public GroupNode(IEnumerable<ISceneNode<V>> children)
			: base(children)
		{
		}

		public override string DefaultName => LorsaRa.Modelling.Properties.Resources.Group;

		public new class Activator : SceneNode<V>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GroupNode<V>();
		}
	}
}

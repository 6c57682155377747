using System;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;

namespace LorsaRa.Modelling.Scene.Viewers
{
	/// <summary>
	/// Makes views of the enabled and visible nodes it is suitable for.
	/// </summary>
	public class SceneNodeViewer<V> : ISceneNodeViewer<V>
		where V : struct
	{
		/// <summary>
		/// Narrows the nodes the viewer takes; null takes all.
		/// </summary>
		public Predicate<ISceneNode<V>> IsSuitable { get; set; }

		public virtual bool IsCompatible(ISceneNode<V> sceneNode)
		{
			if (sceneNode == null || !sceneNode.IsEnabledInStructure || !sceneNode.IsVisibleInStructure)
			{
				return false;
			}
			return IsSuitable == null || IsSuitable(sceneNode);
		}

		public virtual ISceneNodeView<V> CreateView(ISceneNode<V> node, ISceneViewer<V> sceneViewer)
		{
			return DoCreateView(node, sceneViewer);
		}

		protected virtual ISceneNodeView<V> DoCreateView(ISceneNode<V> node, ISceneViewer<V> sceneViewer)
		{
			return new SceneNodeViewBase<V>(node, this, sceneViewer);
		}
	}

	/// <summary>
	/// Makes views that show a geometry of the node with the geometry viewers of the view mode.
	/// </summary>
	public class GeometryNodeViewer<V> : SceneNodeViewer<V>
		where V : struct
	{
		protected override ISceneNodeView<V> DoCreateView(ISceneNode<V> node, ISceneViewer<V> sceneViewer)
		{
			return new GeometryNodeView<V>(node, null, null, this, sceneViewer);
		}
	}

	/// <summary>
	/// Makes views of the geometry nodes whose geometry is a <typeparamref name="G"/>.
	/// </summary>
	public class GeometryNodeViewer<G, V> : GeometryNodeViewer<V>
		where G : class
		where V : struct
	{
		public override bool IsCompatible(ISceneNode<V> sceneNode)
		{
			return (sceneNode as IGeometryNode<V>)?.Geometry is G && base.IsCompatible(sceneNode);
		}
	}
}

using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;

namespace LorsaRa.Modelling.Scene.Viewers
{
	/// <summary>
	/// Makes the views of the nodes it takes.
	/// </summary>
	public interface ISceneNodeViewer<V>
		where V : struct
	{
		bool IsCompatible(ISceneNode<V> sceneNode);

		ISceneNodeView<V> CreateView(ISceneNode<V> node, ISceneViewer<V> sceneViewer);
	}
}
